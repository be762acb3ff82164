/*
 * Holds the state behind one analysis chart: which record source (MPU or SP) is chosen, the group
 * and record picked from it, the signal rows and XY pairs to draw, axis and cursor toggles, and
 * the FFT settings. Selection flows from RecordSource to SelectedGroup, which refills
 * FilteredRecords, and then to SelectedRecord, which refills AvailableSignalNames. Call
 * SetAvailableGroups whenever the measurement list is refreshed; it keeps the previous group by
 * key where it can. Signal rows and XY pairs take a palette color from their position when created
 * and are renumbered from 1 after each add or remove. Computed properties have no backing field,
 * so the setters of their inputs raise their change notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using JalviNor.RtScope.Services;
using static JalviNor.RtScope.Services.AnalysisMath;
using ScottPlot.WPF;

namespace JalviNor.RtScope.ViewModels
{
    /// <summary>
    /// 분석 대상 레코드 그룹 — 그룹 키, 표시 이름, 그 그룹에 속한 레코드 목록.
    /// </summary>
    public class AnalysisRecordGroup
    {
        /// <summary>
        /// Key that SetAvailableGroups uses to find the previous group again after a refresh, and
        /// that SelectRecord compares with a record's own GroupKey.
        /// </summary>
        public string GroupKey { get; }
        public string DisplayName { get; }
        /// <summary>
        /// The list is stored as passed in; RebuildFilteredRecords copies its items into
        /// FilteredRecords each time the group is selected.
        /// </summary>
        public System.Collections.Generic.List<IAnalysisRecord> Records { get; }

        public AnalysisRecordGroup(string groupKey, string displayName, System.Collections.Generic.List<IAnalysisRecord> records)
        {
            GroupKey = groupKey;
            DisplayName = displayName;
            Records = records;
        }
    }

    public class AnalysisChartViewModel : ObservableObject
    {
        private string _title;
        /// <summary>
        /// The constructor leaves this default as is, but every value set later passes through
        /// AnalysisAxis.NormalizeZeroLineAxis.
        /// </summary>
        private string _zeroLineAxis = "Y-Left";

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private AnalysisChartType _chartType;
        public AnalysisChartType ChartType
        {
            get => _chartType;
            set
            {
                if (_chartType == value) return;
                _chartType = value;
                OnPropertyChanged(nameof(ChartType));
                // The three visibility flags are computed from ChartType and have no field of
                // their own, so they must be notified here or the view keeps showing the old chart
                // type's panels.
                OnPropertyChanged(nameof(IsDeltaCursorReadoutVisible));
                OnPropertyChanged(nameof(IsSpectrumPeakVisible));
                OnPropertyChanged(nameof(IsWaveformRangeVisible));
            }
        }

        private AnalysisRecordSource _recordSource;
        public AnalysisRecordSource RecordSource
        {
            get => _recordSource;
            set
            {
                if (_recordSource == value) return;
                _recordSource = value;
                // The old source's record and group are dropped. Clearing the record first empties
                // AvailableSignalNames; clearing the group then empties FilteredRecords, and by
                // then there is no selected record left to check.
                SelectedRecord = null;
                SelectedGroup = null;
                OnPropertyChanged(nameof(IsMpuSource));
                OnPropertyChanged(nameof(IsSpSource));
                OnPropertyChanged(nameof(RecordSource));
            }
        }

        public bool IsMpuSource
        {
            get => _recordSource == AnalysisRecordSource.Mpu;
            // Only a true value does anything, so unchecking one of a pair of radio buttons leaves
            // the source unchanged; RecordSource raises the notifications for both flags.
            set { if (value) RecordSource = AnalysisRecordSource.Mpu; }
        }

        public bool IsSpSource
        {
            get => _recordSource == AnalysisRecordSource.Sp;
            set { if (value) RecordSource = AnalysisRecordSource.Sp; }
        }

        public ObservableCollection<string> AvailableSignalNames { get; } = new();

        private IAnalysisRecord _selectedRecord;
        public IAnalysisRecord SelectedRecord
        {
            get => _selectedRecord;
            set
            {
                if (Equals(_selectedRecord, value)) return;
                _selectedRecord = value;
                OnPropertyChanged(nameof(SelectedRecord));

                // The list is refilled from the new record's signal names, and it stays empty when
                // the selection is cleared.
                AvailableSignalNames.Clear();
                if (value != null)
                    foreach (var name in value.SignalNames)
                        AvailableSignalNames.Add(name);
            }
        }

        public ObservableCollection<AnalysisRecordGroup> AvailableGroups { get; } = new();
        public ObservableCollection<IAnalysisRecord> FilteredRecords { get; } = new();

        private AnalysisRecordGroup _selectedGroup;
        public AnalysisRecordGroup SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                // The test is by reference, so a new group object with the same key counts as a
                // change and rebuilds the list.
                if (ReferenceEquals(_selectedGroup, value)) return;
                _selectedGroup = value;
                OnPropertyChanged(nameof(SelectedGroup));
                RebuildFilteredRecords();
            }
        }

        /// <summary>
        /// Keeps SelectedRecord inside FilteredRecords. If the new group does not hold the current
        /// record, or there is no group and the list is empty, the record selection is cleared.
        /// </summary>
        private void RebuildFilteredRecords()
        {
            FilteredRecords.Clear();
            if (_selectedGroup != null)
                foreach (var r in _selectedGroup.Records) FilteredRecords.Add(r);
            if (SelectedRecord != null && !FilteredRecords.Contains(SelectedRecord))
                SelectedRecord = null;
        }

        /// <summary>측정 목록이 갱신될 때 호출 — 가능하면 직전 그룹을 유지한다.</summary>
        public void SetAvailableGroups(System.Collections.Generic.IEnumerable<AnalysisRecordGroup> groups)
        {
            // The previous key and record are read before the groups are replaced, because the
            // rebuild below may clear SelectedRecord.
            string prevGroupKey = _selectedGroup?.GroupKey;
            var prevRecord = SelectedRecord;

            AvailableGroups.Clear();
            foreach (var g in groups) AvailableGroups.Add(g);

            // The field is set directly so that the notification and rebuild always run, even
            // though the group objects are new. If there was no earlier group, or its key is gone,
            // the result is null and FilteredRecords becomes empty.
            _selectedGroup = AvailableGroups.FirstOrDefault(g => g.GroupKey == prevGroupKey);
            OnPropertyChanged(nameof(SelectedGroup));
            RebuildFilteredRecords();

            // The previous record is set again only if the rebuilt list still contains it.
            if (prevRecord != null && FilteredRecords.Contains(prevRecord)) SelectedRecord = prevRecord;
        }

        /// <summary>미리보기 등: 그룹을 거슬러 올라가 레코드를 고른다.</summary>
        public void SelectRecord(IAnalysisRecord record)
        {
            if (record == null) { SelectedRecord = null; return; }
            // The group is set before the record. Setting the record first would let the group
            // rebuild clear it whenever it is not in the old group. If no group matches the key,
            // the group becomes null, yet the record is still selected.
            SelectedGroup = AvailableGroups.FirstOrDefault(g => g.GroupKey == record.GroupKey);
            SelectedRecord = record;
        }

        public ObservableCollection<AnalysisSignalRow> SignalRows { get; } = new();

        public ObservableCollection<AnalysisXySignalPair> XySignalPairs { get; } = new();

        // ── Secondary axis locking ─────────────────────────────────────────
        private bool _isAxisLocked;
        public bool IsAxisLocked
        {
            get => _isAxisLocked;
            set { if (_isAxisLocked == value) return; _isAxisLocked = value; OnPropertyChanged(nameof(IsAxisLocked)); }
        }

        private bool _isZeroLineOn;
        public bool IsZeroLineOn
        {
            get => _isZeroLineOn;
            set { if (_isZeroLineOn == value) return; _isZeroLineOn = value; OnPropertyChanged(nameof(IsZeroLineOn)); }
        }

        public string ZeroLineAxis
        {
            get => _zeroLineAxis;
            set
            {
                // The value is normalized before the comparison, so two spellings of the same axis
                // do not raise a change.
                string normalized = AnalysisAxis.NormalizeZeroLineAxis(value);
                if (_zeroLineAxis == normalized) return;
                _zeroLineAxis = normalized;
                OnPropertyChanged(nameof(ZeroLineAxis));
            }
        }

        private bool _isXAxisLinked;
        public bool IsXAxisLinked
        {
            get => _isXAxisLinked;
            set { if (_isXAxisLinked == value) return; _isXAxisLinked = value; OnPropertyChanged(nameof(IsXAxisLinked)); }
        }

        // ── Delta Cursor ───────────────────────────────────────────────────
        private bool _isRtCursorSyncEnabled;
        public bool IsRtCursorSyncEnabled
        {
            get => _isRtCursorSyncEnabled;
            set { if (_isRtCursorSyncEnabled == value) return; _isRtCursorSyncEnabled = value; OnPropertyChanged(nameof(IsRtCursorSyncEnabled)); }
        }

        private bool _isHoverCrossLineOn;
        public bool IsHoverCrossLineOn
        {
            get => _isHoverCrossLineOn;
            set { if (_isHoverCrossLineOn == value) return; _isHoverCrossLineOn = value; OnPropertyChanged(nameof(IsHoverCrossLineOn)); }
        }

        private bool _isDeltaCursorOn;

        public bool IsDeltaCursorOn
        {
            get => _isDeltaCursorOn;
            set
            {
                if (_isDeltaCursorOn == value) return;
                _isDeltaCursorOn = value;
                OnPropertyChanged(nameof(IsDeltaCursorOn));
                OnPropertyChanged(nameof(IsDeltaCursorReadoutVisible));
            }
        }

        /// <summary>
        /// The readout shows only on FFT or Waveform charts while the delta cursor is on. Both the
        /// ChartType setter and the IsDeltaCursorOn setter notify it.
        /// </summary>
        public bool IsDeltaCursorReadoutVisible =>
            (ChartType == AnalysisChartType.FFT || ChartType == AnalysisChartType.Waveform) && IsDeltaCursorOn;

        public bool IsSpectrumPeakVisible => ChartType == AnalysisChartType.FFT;

        public bool IsWaveformRangeVisible => ChartType == AnalysisChartType.Waveform;

        private double _deltaCursorX1;
        public double DeltaCursorX1
        {
            get => _deltaCursorX1;
            set
            {
                // double.Equals treats NaN as equal to NaN, so setting NaN twice raises nothing.
                if (_deltaCursorX1.Equals(value)) return;
                _deltaCursorX1 = value;
                OnPropertyChanged(nameof(DeltaCursorX1));
                OnPropertyChanged(nameof(DeltaCursorSpan));
                OnPropertyChanged(nameof(DeltaCursorInverse));
            }
        }

        private double _deltaCursorX2;
        public double DeltaCursorX2
        {
            get => _deltaCursorX2;
            set
            {
                if (_deltaCursorX2.Equals(value)) return;
                _deltaCursorX2 = value;
                OnPropertyChanged(nameof(DeltaCursorX2));
                OnPropertyChanged(nameof(DeltaCursorSpan));
                OnPropertyChanged(nameof(DeltaCursorInverse));
            }
        }

        /// <summary>
        /// The span is signed: X1 = 2 and X2 = 5 give 3, and swapping them gives -3.
        /// DeltaCursorInverse uses the absolute value, so both cases give 1/3 ≈ 0.333.
        /// </summary>
        public double DeltaCursorSpan => DeltaCursorX2 - DeltaCursorX1;

        /// <summary>1 / |X2 − X1| — 간격이 0에 가까우면 NaN.</summary>
        public double DeltaCursorInverse =>
            Math.Abs(DeltaCursorSpan) > 1e-12 ? 1.0 / Math.Abs(DeltaCursorSpan) : double.NaN;

        /// <summary>
        /// The view assigns this; setting it raises no notification.
        /// </summary>
        public ScottPlot.WPF.WpfPlot PlotControl { get; set; }

        // ── FFT settings (apply to all signals) ────────────────────────────
        private bool _fftRemoveDc = true;
        public bool FftRemoveDc
        {
            get => _fftRemoveDc;
            set { if (_fftRemoveDc == value) return; _fftRemoveDc = value; OnPropertyChanged(nameof(FftRemoveDc)); }
        }

        private FftWindowType _fftWindow = FftWindowType.Hann;
        public FftWindowType FftWindow
        {
            get => _fftWindow;
            set { if (_fftWindow == value) return; _fftWindow = value; OnPropertyChanged(nameof(FftWindow)); }
        }

        private bool _fftUseDb;
        public bool FftUseDb
        {
            get => _fftUseDb;
            set { if (_fftUseDb == value) return; _fftUseDb = value; OnPropertyChanged(nameof(FftUseDb)); }
        }

        private string _fftXMinText = "";
        public string FftXMinText
        {
            get => _fftXMinText;
            set { if (_fftXMinText == value) return; _fftXMinText = value; OnPropertyChanged(nameof(FftXMinText)); }
        }

        private string _fftXMaxText = "";
        public string FftXMaxText
        {
            get => _fftXMaxText;
            set { if (_fftXMaxText == value) return; _fftXMaxText = value; OnPropertyChanged(nameof(FftXMaxText)); }
        }

        /// <summary>
        /// Parsed again on every read; null means no bound is set.
        /// </summary>
        public double? FftXMin => ParseRange(_fftXMinText);
        public double? FftXMax => ParseRange(_fftXMaxText);

        private static double? ParseRange(string text)
        {
            // NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point,
            // an exponent and surrounding spaces: "1e3" gives 1000, "1.5" gives 1.5, and "", "abc"
            // or "1,5" give null.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            return null;
        }

        /// <summary>FFT Span 슬롯의 최대 개수.</summary>
        public const int MaxFftSpanCount = 2;

        /// <summary>FFT Span 슬롯 — 항상 2개가 존재한다.</summary>
        public AnalysisFftSpan[] FftSpans { get; } = { new AnalysisFftSpan(), new AnalysisFftSpan() };

        /// <summary>
        /// One slot is active by default, so ActiveFftSpans yields only FftSpans[0].
        /// </summary>
        private int _fftSpanCount = 1;
        /// <summary>사용할 슬롯 수, 1..MaxFftSpanCount 로 제한된다.</summary>
        public int FftSpanCount
        {
            get => _fftSpanCount;
            set
            {
                // The value is clamped before the comparison: 0 becomes 1, 5 becomes
                // MaxFftSpanCount (2), and 2 stays 2.
                int clamped = value < 1 ? 1 : (value > MaxFftSpanCount ? MaxFftSpanCount : value);
                if (_fftSpanCount == clamped) return;
                _fftSpanCount = clamped;
                OnPropertyChanged(nameof(FftSpanCount));
            }
        }

        /// <summary>사용 중인 슬롯 개수만큼의 슬롯만.</summary>
        public System.Collections.Generic.IEnumerable<AnalysisFftSpan> ActiveFftSpans =>
            FftSpans.Take(_fftSpanCount);
        // ───────────────────────────────────────────────────────────────────

        public AnalysisChartViewModel(AnalysisChartType chartType, string title)
        {
            // Fields are set directly, so construction raises no notifications.
            _chartType = chartType;
            _title = title;
        }

        /// <summary>분석 창의 XY 신호 쌍을 하나 추가한다 — AddSignalRow와 동일한 팔레트 색 순환.</summary>
        public void AddXySignalPair()
        {
            // The color comes from the current count modulo the palette length: the ninth pair
            // (Count 8) gets XyPalette[0]. Because it depends on the count and not on colors in
            // use, removing a pair and adding another can repeat a color.
            var pair = new AnalysisXySignalPair { ColorHex = XyPalette[XySignalPairs.Count % XyPalette.Length] };
            XySignalPairs.Add(pair);
            // ChannelIndex is rewritten from 1 in list order after each add or remove.
            RenumberXyChannels();
        }

        /// <summary>프로파일 복원용: 저장된 색/변수/표시/굵기/축을 그대로 사용해 쌍을 추가한다.</summary>
        public void AddXySignalPair(string colorHex, string xVariableName, string yVariableName, bool isVisible, int lineWidth, string yAxis)
        {
            // Restore path: the stored color is used as is, a line width of 0 or less becomes 2,
            // and the axis name is normalized.
            var pair = new AnalysisXySignalPair
            {
                ColorHex = colorHex,
                XVariableName = xVariableName,
                YVariableName = yVariableName,
                IsVisible = isVisible,
                LineWidth = lineWidth > 0 ? lineWidth : 2,  // 0(구버전)이면 2 폴백
                YAxis = AnalysisAxis.Normalize(yAxis),
            };
            XySignalPairs.Add(pair);
            RenumberXyChannels();
        }

        public void RemoveXySignalPair(AnalysisXySignalPair pair)
        {
            XySignalPairs.Remove(pair);
            RenumberXyChannels();
        }

        private void RenumberXyChannels()
        {
            for (int i = 0; i < XySignalPairs.Count; i++)
                XySignalPairs[i].ChannelIndex = i + 1;
        }

        public void AddSignalRow()
        {
            // A blank row with no variable, so there is nothing to copy a scale or offset from.
            var row = new AnalysisSignalRow(null) { ColorHex = XyPalette[SignalRows.Count % XyPalette.Length] };
            SignalRows.Add(row);
            RenumberSignalRows();
        }

        /// <summary>변수 이름들을 행으로 일괄 추가한다(비어 있거나 이미 있는 변수는 건너뜀).
        /// Returns the number of rows added.</summary>
        public int AddSignalRows(System.Collections.Generic.IEnumerable<string> variableNames)
        {
            // A null input adds nothing and returns 0.
            if (variableNames == null) return 0;
            int added = 0;
            foreach (var name in variableNames)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Rows added earlier in this same loop are checked too, using exact string
                // comparison. For example, ["a", "a", " ", "b"] adds two rows and returns 2.
                if (SignalRows.Any(r => r.VariableName == name)) continue;  // 이미 있는 변수는 건너뜀
                // The color index uses the count before this row is added, matching AddSignalRow.
                var row = new AnalysisSignalRow(name) { ColorHex = XyPalette[SignalRows.Count % XyPalette.Length] };
                // The scale and offset are copied from the selected record before the row joins
                // the collection.
                SeedSignalTransform(row);
                SignalRows.Add(row);
                added++;
            }
            // Renumbering runs only when at least one row was added.
            if (added > 0) RenumberSignalRows();
            return added;
        }

        /// <summary>선택 기록에 그 변수의 스케일/오프셋이 있으면 행으로 복사한다.</summary>
        public void SeedSignalTransform(AnalysisSignalRow row)
        {
            // Does nothing for a null row, a row with no variable name, or when no record is
            // selected. The row also keeps its own Scale and Offset when the record has no
            // transform for that variable.
            if (row == null || string.IsNullOrWhiteSpace(row.VariableName)) return;
            if (SelectedRecord == null) return;

            if (SelectedRecord.TryGetSignalTransform(row.VariableName, out double scale, out double offset))
            {
                row.Scale = scale;
                row.Offset = offset;
            }
        }

        /// <summary>
        /// Restore overload: it uses the saved scale and offset directly and does not copy them
        /// from the selected record.
        /// </summary>
        public void AddSignalRow(string variableName, string colorHex,
                                 bool isVisible, int lineWidth, string yAxis,
                                 AnalysisMath.SignalPreprocessType preprocess,
                                 double scale, double offset)
        {
            var row = new AnalysisSignalRow(variableName)
            {
                ColorHex = colorHex,
                IsVisible = isVisible,
                LineWidth = lineWidth > 0 ? lineWidth : 2,  // 0(구버전 프로파일)이면 2 폴백
                YAxis = AnalysisAxis.Normalize(yAxis),
                Preprocess = preprocess,
                Scale = scale,
                Offset = offset,
            };
            SignalRows.Add(row);
            RenumberSignalRows();
        }

        public void RemoveSignalRow(AnalysisSignalRow row)
        {
            SignalRows.Remove(row);
            RenumberSignalRows();
        }

        private void RenumberSignalRows()
        {
            for (int i = 0; i < SignalRows.Count; i++)
                SignalRows[i].ChannelIndex = i + 1;
        }

        /// <summary>
        /// Eight colors, used in turn by the count-based index in AddSignalRow, AddSignalRows and
        /// AddXySignalPair.
        /// </summary>
        public static readonly string[] XyPalette =
        {
            "#FF4444", "#FFDD00", "#44CC44", "#44DDFF",
            "#FF88FF", "#FF8800", "#AAAAFF", "#44FFAA",
        };
    }
}
