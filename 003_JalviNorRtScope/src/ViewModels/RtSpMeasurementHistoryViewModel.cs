using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    /// <summary>
    /// Stores the raw payload of one RT► SP session for later plotting/analysis.
    /// </summary>
    public class RtSpMeasurementRecord : ObservableObject
    {
        private long? _dbId;

        /// <summary>Primary-store row id once this pick has been saved (null = unsaved).</summary>
        public long? DbId
        {
            get => _dbId;
            set { if (SetField(ref _dbId, value)) OnPropertyChanged(nameof(IsSavedToDb)); }
        }

        public bool IsSavedToDb => _dbId.HasValue;

        /// <summary>
        /// This is a plain property, so changes raise no notification.
        /// </summary>
        public bool IsDataPending { get; set; }

        private bool _isVisible = true;
        public bool IsVisible { get => _isVisible; set => SetField(ref _isVisible, value); }

        private bool _isCheckable = true;
        public bool IsCheckable { get => _isCheckable; set => SetField(ref _isCheckable, value); }

        private bool _isSelectedForDataView;
        public bool IsSelectedForDataView { get => _isSelectedForDataView; set => SetField(ref _isSelectedForDataView, value); }

        private string _note = "";
        public string Note
        {
            get => _note;
            set
            {
                if (SetField(ref _note, value))
                {
                    OnPropertyChanged(nameof(PrimaryPickLabel));
                }
            }
        }

        /// <summary>Timestamp chip text; user note appended when present.</summary>
        public string PrimaryPickLabel
        {
            get
            {
                // Uses the current culture and leaves out the year, so records from different
                // years can show the same label.
                string stamp = RecordedAt.ToString("MM-dd HH:mm:ss");
                if (string.IsNullOrWhiteSpace(Note))
                    return stamp;
                // A note that already begins with the timestamp is shown alone, so the stamp is
                // not repeated.
                return Note.StartsWith(stamp, StringComparison.Ordinal) ? Note : stamp + "  ·  " + Note;
            }
        }

        private string _colorHex = "#3399FF";
        public string ColorHex
        {
            get => _colorHex;
            set
            {
                if (SetField(ref _colorHex, value))
                    OnPropertyChanged(nameof(MediaColorBrush));
            }
        }

        public System.Windows.Media.SolidColorBrush MediaColorBrush =>
            ScopeVisuals.ToBrush(_colorHex, ScopeVisuals.SwatchFallback);

        public int TotalSamples { get; set; }
        public int SpIndex { get; set; }
        /// <summary>
        /// In milliseconds. Duration in the summary is TotalSamples * PeriodMs / 1000 seconds; for
        /// example, 20000 samples at 0.05 ms give 1 s.
        /// </summary>
        public double PeriodMs { get; set; } = 0.05;
        public bool IsEarlyStopped { get; set; }
        public string SessionId { get; set; }
        /// <summary>
        /// NaN means not captured; HasT0Bracket requires both values to be set.
        /// </summary>
        public double T0TimeBefore { get; set; } = double.NaN;
        public double T0TimeAfter { get; set; } = double.NaN;

        public bool HasT0Bracket => !double.IsNaN(T0TimeBefore) && !double.IsNaN(T0TimeAfter);

        /// <summary>One sample array per captured SP signal.</summary>
        public List<double[]> SignalData { get; set; } = new List<double[]>();

        /// <summary>Parallel to SignalData: the SP variable key for each signal.</summary>
        public List<string> SignalKeys { get; set; } = new List<string>();

        /// <summary>Parallel to SignalData: SP axis index (0 시작) of each signal.</summary>
        public List<int> SignalAxes { get; set; } = new List<int>();

        /// <summary>Parallel display configuration arrays captured from the SP chart config rows.</summary>
        public List<string> SignalColors { get; set; } = new List<string>();
        public List<int> SignalLineWidths { get; set; } = new List<int>();
        public List<string> SignalYAxes { get; set; } = new List<string>();

        /// <summary>Per-signal 비율 (parallel to SignalData).</summary>
        public List<double> SignalScales { get; set; } = new List<double>();

        /// <summary>Per-signal 오프셋 (parallel to SignalData).</summary>
        public List<double> SignalOffsets { get; set; } = new List<double>();

        private static double At(List<double> list, int si, double fallback)
        {
            // Missing or short parallel lists fall back to the default value instead of throwing.
            if (list == null || si < 0 || si >= list.Count) return fallback;
            return list[si];
        }

        /// <summary>비율 — 0 이면 1.0 폴백.</summary>
        public double GetSignalScale(int si)
        {
            double v = At(SignalScales, si, 1.0);
            // A stored scale of 0 is treated as unset, so a signal is never displayed flattened to
            // its offset.
            return v == 0 ? 1.0 : v;
        }

        public double GetSignalOffset(int si) => At(SignalOffsets, si, 0.0);

        /// <summary>
        /// 실효 계수 — applyDisplayTransform 이 true 면 저장된 스케일/오프셋, 아니면 1.0/0.0.
        /// </summary>
        public void GetTransformCoefficients(int si, bool applyDisplayTransform, out double factor, out double bias)
        {
            factor = applyDisplayTransform ? GetSignalScale(si) : 1.0;
            bias = applyDisplayTransform ? GetSignalOffset(si) : 0.0;
        }

        /// <summary>Scaled/offset copy of one signal's raw data — what a plot/table should show (never mutates the stored raw).</summary>
        public double[] GetDisplaySignalData(int si)
        {
            if (SignalData == null || si < 0 || si >= SignalData.Count) return null;
            // Returns null for an index out of range. Scale and offset use the same fallbacks as
            // the single-sample form below.
            return Services.AnalysisMath.ApplyScaleOffset(SignalData[si], GetSignalScale(si), GetSignalOffset(si));
        }

        /// <summary>Single-sample form of <see cref="GetDisplaySignalData"/>.</summary>
        public double ApplyDisplayTransform(int si, double rawValue) => rawValue * GetSignalScale(si) + GetSignalOffset(si);
        public System.DateTime RecordedAt { get; set; } = System.DateTime.Now;
        public System.DateTime RecordedDate => RecordedAt.Date;

        public string GroupKey
        {
            get
            {
                // Records with no keys, or with only blank keys, all share the same placeholder
                // group.
                if (SignalKeys == null || SignalKeys.Count == 0) return "(설정 없음)";
                var parts = new List<string>();
                for (int i = 0; i < SignalKeys.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(SignalKeys[i])) continue;
                    // A missing axis entry defaults to 0, so a key without an axis groups as
                    // axes[0].
                    int axis = (SignalAxes != null && i < SignalAxes.Count) ? SignalAxes[i] : 0;
                    parts.Add(string.Format("axes[{0}].{1}", axis, SignalKeys[i]));
                }
                // The key order follows signal order, so the same signals captured in a different
                // order form a different group.
                return parts.Count > 0 ? string.Join(", ", parts) : "(설정 없음)";
            }
        }

        /// <summary>
        /// SP 링(0행 = TIME)에서 레코드가 될 열: TIME 이 t0 이상인 열 중 TIME 순으로 앞의 sampleCount 개.
        /// FILL 의 0 이 남은(쓰이지 않은) 열은 빠지므로 일찍 멈춘 버스트는 더 적다. t0 이 NaN(TIME 읽기 실패)이면
        /// 쓰인 열을 모두 본다.
        /// </summary>
        public static List<int> SelectBurstColumns(double[,] ring, int sampleCount, double t0) =>
            Enumerable.Range(0, ring.GetLength(1)).Where(c => ring[0, c] > 0 && !(ring[0, c] < t0))
                .OrderBy(c => ring[0, c]).Take(sampleCount).ToList();

        public static List<string> OrderGroupKeys(System.Collections.Generic.IEnumerable<RtSpMeasurementRecord> records) =>
            RecordGrouping.OrderGroupKeys(records, r => r.GroupKey, r => r.RecordedAt);

        /// <summary>SIGNALS 칸 — GroupKey 와 같다.</summary>
        public string SignalSummary => GroupKey;
    }

    /// <summary>
    /// Grouping summary row for SP records.
    /// </summary>
    public class RtSpRecordGroupInfo
    {
        [DisplayName("Signals")] public string Signals { get; set; } = "";

        [DisplayName("Period (ms)")] public string PeriodMs { get; set; } = "";

        [DisplayName("Samples")] public string Samples { get; set; } = "";

        [DisplayName("Duration (s)")] public string Duration { get; set; } = "";

        [DisplayName("SP")] public string SpIndex { get; set; } = "";

        [DisplayName("Early Stop")] public string EarlyStopped { get; set; } = "";

        [DisplayName("RT Session")] public string RtSession { get; set; } = "";

        [DisplayName("t0 (RT TIME)")] public string T0Bracket { get; set; } = "";

        public static RtSpRecordGroupInfo FromGroup(string groupKey)
        {
            return new RtSpRecordGroupInfo
            {
                Signals = groupKey ?? "",
                PeriodMs = "-", Samples = "-", Duration = "-",
                SpIndex = "-", EarlyStopped = "-", RtSession = "-", T0Bracket = "-",
            };
        }

        public static RtSpRecordGroupInfo From(RtSpMeasurementRecord record)
        {
            // A null record gives a row with every column empty, rather than the "-" placeholders
            // used by FromGroup.
            if (record == null) return new RtSpRecordGroupInfo();

            return new RtSpRecordGroupInfo
            {
                Signals     = record.GroupKey,
                PeriodMs    = record.PeriodMs.ToString("0.###"),
                Samples     = record.TotalSamples.ToString(),
                Duration    = (record.TotalSamples * record.PeriodMs / 1000.0).ToString("0.####"),
                SpIndex     = record.SpIndex.ToString(),
                EarlyStopped = record.IsEarlyStopped ? "예 — 뒷부분이 0일 수 있습니다" : "아니오",
                RtSession   = string.IsNullOrEmpty(record.SessionId) ? "단독 측정" : record.SessionId,
                T0Bracket   = record.HasT0Bracket
                                    ? $"{record.T0TimeBefore:F3} ~ {record.T0TimeAfter:F3} ms (폭 {record.T0TimeAfter - record.T0TimeBefore:F3})"
                                    : "-",
            };
        }
    }
}
