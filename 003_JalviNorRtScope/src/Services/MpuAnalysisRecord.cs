/*
 * Adapts an RtMeasurementRecord to the IAnalysisRecord interface; that record stores its signals
 * per chart, in parallel arrays of name lists and data lists. A name lookup scans the charts in
 * order and takes the first chart that has data for that name. Data queries and scale/offset
 * queries both go through this one lookup. EnsureLoaded fills in sample data for a record loaded
 * from the database as metadata only, so call it before reading data from a pending record.
 */
using System;
using System.Collections.Generic;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Services {
    public sealed class MpuAnalysisRecord : IAnalysisRecord {
        private readonly RtMeasurementRecord _record;

        public MpuAnalysisRecord(RtMeasurementRecord record) {
            _record = record ?? throw new ArgumentNullException(nameof(record));
        }

        // DB 메타(실데이터 미로드) 레코드면 최초 사용 시 실데이터를 채운다.
        public void EnsureLoaded() {
            // Already-loaded records skip the database, so repeated calls cost nothing.
            if (!_record.IsDataPending) {
                return;
            }
            try {
                RtScopeRecordDbService.Instance.LoadRecordData(_record);
            }
            catch {
                // 로딩 실패 시 데이터가 비어있는 상태로 남겨 호출부가 처리하게 한다.
            }
        }

        public RtMeasurementRecord Record => _record;

        public AnalysisRecordSource Source => AnalysisRecordSource.Mpu;

        public long? DbId => _record.DbId;

        public string DisplayName => _record.Note;

        public string GroupKey => _record.GroupKey;

        public double PeriodMs => _record.PeriodMs;

        public int TotalSamples => _record.TotalSamples;

        public bool IsDataPending => _record.IsDataPending;

        /// <summary>
        /// Flattens all charts into one list in first-seen order, skipping blank names and
        /// duplicates: charts {a, b} and {b, c} give a, b, c. The list is rebuilt on every read.
        /// </summary>
        public IReadOnlyList<string> SignalNames {
            get {
                List<string> result = new List<string>();
                if (_record.ChartSignalNames == null) {
                    return result;
                }
                foreach (List<string> chartSignals in _record.ChartSignalNames) {
                    if (chartSignals == null) {
                        continue;
                    }
                    foreach (string name in chartSignals) {
                        if (!string.IsNullOrWhiteSpace(name) && !result.Contains(name)) {
                            result.Add(name);
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Builds one bundle per chart that has at least one usable name. An empty chart is skipped
        /// but still advances the index, so the fourth chart, if it has no stored title, is still
        /// named "Chart 4" when an earlier chart was dropped.
        /// </summary>
        public IReadOnlyList<AnalysisSignalBundle> SignalBundles {
            get {
                List<AnalysisSignalBundle> bundles = new List<AnalysisSignalBundle>();
                if (_record.ChartSignalNames == null) {
                    return bundles;
                }
                for (int chartIndex = 0; chartIndex < _record.ChartSignalNames.Length; ++chartIndex) {
                    List<string> names = new List<string>();
                    List<string> source = _record.ChartSignalNames[chartIndex] ?? new List<string>();
                    foreach (string name in source) {
                        if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name)) {
                            names.Add(name);
                        }
                    }
                    if (names.Count == 0) {
                        continue;
                    }
                    string title = _record.ChartTitles != null && chartIndex < _record.ChartTitles.Length && !string.IsNullOrEmpty(_record.ChartTitles[chartIndex])
                        ? _record.ChartTitles[chartIndex]
                        : string.Format("Chart {0}", chartIndex + 1);
                    bundles.Add(new AnalysisSignalBundle(title, names));
                }
                return bundles;
            }
        }

        /// <summary>
        /// A name listed in a chart whose data slot is missing or too short is not accepted there,
        /// and the search moves on to later charts.
        /// </summary>
        private bool TryResolve(string signalName, out int chartIndex, out int signalIndex) {
            chartIndex = signalIndex = -1;
            if (_record.ChartSignalData == null || _record.ChartSignalNames == null) {
                return false;
            }
            for (int i = 0; i < _record.ChartSignalNames.Length; ++i) {
                List<string> list = _record.ChartSignalNames[i];
                if (list == null) {
                    continue;
                }
                int idx = list.IndexOf(signalName);
                if (idx >= 0 && i < _record.ChartSignalData.Length && _record.ChartSignalData[i] != null && idx < _record.ChartSignalData[i].Count) {
                    chartIndex = i;
                    signalIndex = idx;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, or null when the name does not resolve.
        /// </summary>
        public double[] GetSignalData(string signalName) {
            int chartIndex, signalIndex;
            if (!TryResolve(signalName, out chartIndex, out signalIndex)) {
                return null;
            }
            return _record.ChartSignalData[chartIndex][signalIndex];
        }

        /// <summary>
        /// On failure the outputs stay at the identity transform: scale 1 and offset 0.
        /// </summary>
        public bool TryGetSignalTransform(string signalName, out double scale, out double offset) {
            scale = 1.0;
            offset = 0.0;
            int chartIndex, signalIndex;
            if (!TryResolve(signalName, out chartIndex, out signalIndex)) {
                return false;
            }
            scale = _record.GetSignalScale(chartIndex, signalIndex);
            offset = _record.GetSignalOffset(chartIndex, signalIndex);
            return true;
        }

        /// <summary>
        /// Two wrappers are equal only when they wrap the same record instance, and the hash comes
        /// from that instance, so equal wrappers always hash alike.
        /// </summary>
        public override bool Equals(object obj) {
            MpuAnalysisRecord other = obj as MpuAnalysisRecord;
            return other != null && ReferenceEquals(this._record, other._record);
        }

        public override int GetHashCode() {
            return _record.GetHashCode();
        }
    }
}
