/*
 * Adapts an RtSpMeasurementRecord to IAnalysisRecord; that record describes its channels with
 * parallel lists of variable keys and axes. Every name query rebuilds a channel map that names
 * each channel axes[axis].key and tags repeats with " #2", " #3", so signal names, data and
 * scale/offset lookups all agree on the same naming. SP records expose no chart bundles.
 * EnsureLoaded loads sample data for a metadata-only record and leaves it empty if loading throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Services {
    public sealed class SpAnalysisRecord : IAnalysisRecord {
        /// <summary>
        /// One shared empty array serves every instance, since the bundle list is always empty.
        /// </summary>
        private static readonly AnalysisSignalBundle[] _noBundles = new AnalysisSignalBundle[0];

        private readonly RtSpMeasurementRecord _record;

        public SpAnalysisRecord(RtSpMeasurementRecord record) {
            _record = record ?? throw new ArgumentNullException(nameof(record));
        }

        // DB 메타(실데이터 미로드) 레코드면 최초 사용 시 실데이터를 채운다.
        public void EnsureLoaded() {
            if (!_record.IsDataPending) {
                return;
            }
            try {
                RtScopeRecordDbService.Instance.LoadSpRecordData(_record);
            }
            catch {
            }
        }

        public RtSpMeasurementRecord Record => _record;

        public AnalysisRecordSource Source => AnalysisRecordSource.Sp;

        public long? DbId => _record.DbId;

        public string GroupKey => _record.GroupKey;

        public double PeriodMs => _record.PeriodMs;

        public int TotalSamples => _record.TotalSamples;

        public bool IsDataPending => _record.IsDataPending;

        /// <summary>
        /// Appends a marker to the note when the record stopped early.
        /// </summary>
        public string DisplayName => _record.IsEarlyStopped ? _record.Note + " (조기정지)" : _record.Note;

        public IReadOnlyList<string> SignalNames {
            get {
                List<string> result = new List<string>();
                foreach (KeyValuePair<string, int> pair in this.BuildChannelMap()) {
                    result.Add(pair.Key);
                }
                return result;
            }
        }

        public IReadOnlyList<AnalysisSignalBundle> SignalBundles {
            get {
                return _noBundles;
            }
        }

        /// <summary>
        /// Maps the display name back to its channel index, then checks that the data list has a
        /// non-null entry at that index.
        /// </summary>
        private bool TryResolve(string signalName, out int channel) {
            channel = -1;
            foreach (KeyValuePair<string, int> pair in this.BuildChannelMap()) {
                if (pair.Key == signalName) {
                    channel = pair.Value;
                    break;
                }
            }
            if (channel < 0) {
                return false;
            }
            return _record.SignalData != null && channel < _record.SignalData.Count && _record.SignalData[channel] != null;
        }

        public double[] GetSignalData(string signalName) {
            int channel;
            if (!TryResolve(signalName, out channel)) {
                return null;
            }
            return _record.SignalData[channel];
        }

        public bool TryGetSignalTransform(string signalName, out double scale, out double offset) {
            scale = 1.0;
            offset = 0.0;
            int channel;
            if (!TryResolve(signalName, out channel)) {
                return false;
            }
            scale = _record.GetSignalScale(channel);
            offset = _record.GetSignalOffset(channel);
            return true;
        }

        /// <summary>
        /// Channel indices stay positions in the key list even when blank keys are skipped, so they
        /// remain aligned with SignalData. Keys PE, blank, PE on axis 0 map "axes[0].PE" to 0 and
        /// "axes[0].PE #2" to 2; only as many channels as the shorter list holds are mapped.
        /// </summary>
        private List<KeyValuePair<string, int>> BuildChannelMap() {
            List<KeyValuePair<string, int>> channelMap = new List<KeyValuePair<string, int>>();
            List<string> keys = _record.SignalKeys;
            List<int> axes = _record.SignalAxes;
            if (keys == null || axes == null) {
                return channelMap;
            }

            int count = Math.Min(keys.Count, axes.Count);
            for (int i = 0; i < count; ++i) {
                string key = keys[i];
                if (string.IsNullOrWhiteSpace(key)) {
                    continue;
                }
                string baseName = RtSpVariableCatalog.BuildSpVariableName(axes[i], key);
                string name = baseName;
                int suffix = 2;
                while (channelMap.Exists(e => e.Key == name)) {
                    name = string.Format("{0} #{1}", baseName, suffix);
                    suffix++;
                }
                channelMap.Add(new KeyValuePair<string, int>(name, i));
            }
            return channelMap;
        }

        /// <summary>
        /// Equality and hashing follow the wrapped record instance, as in the MPU wrapper.
        /// </summary>
        public override bool Equals(object obj) {
            SpAnalysisRecord other = obj as SpAnalysisRecord;
            return other != null && ReferenceEquals(this._record, other._record);
        }

        public override int GetHashCode() {
            return _record.GetHashCode();
        }
    }
}
