/*
 * Holds one captured measurement: raw sample arrays indexed by chart and then by signal, with
 * parallel per-chart lists of names, colours, widths, types, axes, scales and offsets. Displayed
 * values are raw × scale + offset. A missing or zero scale is read as 1, and a missing offset as
 * 0. ComputeStats fills Stats from the raw samples, and TryGetDisplayMinMax reads those stats, so
 * it returns false until ComputeStats has run. GroupKey and SignalSummary turn the signal names
 * into text for grouping and listing records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    /// <summary>
    /// These statistics hold raw values before scale and offset; P2P is Max minus Min and Mean is
    /// the arithmetic average.
    /// </summary>
    public class RtSignalStat
    {
        public int ChartIndex { get; set; }
        public int SignalIndex { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double P2P { get; set; }
        public double Mean { get; set; }
    }

    public class RtMeasurementRecord : ObservableObject
    {
        private long? _dbId;
        public long? DbId
        {
            get => _dbId;
            // IsSavedToDb depends only on DbId, so it is announced whenever DbId changes.
            set { if (SetField(ref _dbId, value)) OnPropertyChanged("IsSavedToDb"); }
        }
        public bool IsSavedToDb => _dbId.HasValue;
		public bool IsDataPending { get; set; } = false;

		private bool _isVisible = true;
        public bool IsVisible { get => _isVisible; set => SetField(ref _isVisible, value); }

        private bool _isSelectedForDataView;

        public bool IsSelectedForDataView { get => _isSelectedForDataView; set => SetField(ref _isSelectedForDataView, value); }

        private bool _isCheckable = true;
        public bool IsCheckable { get => _isCheckable; set => SetField(ref _isCheckable, value); }

        private string _note = "";
        public string Note
        {
            get => _note;
            set { if (SetField(ref _note, value)) OnPropertyChanged("PrimaryPickLabel"); }
        }
        public string PrimaryPickLabel
        {
            get
            {
                string time = RecordedAt.ToString("MM/dd HH:mm:ss");
                // The label is the MM/dd HH:mm:ss time alone when Note is blank or equals that
                // text; otherwise it is the time, a middle dot and the note.
                return !string.IsNullOrWhiteSpace(Note) && Note != time ? $"{time}  ·  {Note}" : time;
            }
        }

        private string _colorHex = "#3399FF";
        public string ColorHex
        {
            get => _colorHex;
            set { if (SetField(ref _colorHex, value)) OnPropertyChanged("MediaColorBrush"); }
        }
        /// <summary>
        /// A new brush is built from the hex text on each read, with the swatch fallback used for
        /// unparsable text.
        /// </summary>
        public SolidColorBrush MediaColorBrush => ScopeVisuals.ToBrush(_colorHex, ScopeVisuals.SwatchFallback);

        public DateTime RecordedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// ChartSignalData[ci][si] holds one signal's samples, and the other Chart lists use the
        /// same ci and si positions.
        /// </summary>
        public List<double[]>[] ChartSignalData { get; set; }
        public List<string>[] ChartSignalNames { get; set; }
        public List<string>[] ChartSignalColors { get; set; }
        public List<int>[] ChartSignalLineWidths { get; set; }
        public List<string>[] ChartSignalTypes { get; set; }
        public List<string>[] ChartSignalYAxis { get; set; }
        public List<double>[] ChartSignalScales { get; set; }
        public List<double>[] ChartSignalOffsets { get; set; }

        public double GetSignalScale(int ci, int si)
        {
            var scales = ChartSignalScales != null && ci >= 0 && ci < ChartSignalScales.Length ? ChartSignalScales[ci] : null;
            // An out-of-range index, a missing list or a stored scale of 0 all give 1.0, so the
            // display never multiplies by zero.
            if (scales == null || si < 0 || si >= scales.Count || scales[si] == 0) return 1.0;
            return scales[si];
        }

        public double GetSignalOffset(int ci, int si)
        {
            var offsets = ChartSignalOffsets != null && ci >= 0 && ci < ChartSignalOffsets.Length ? ChartSignalOffsets[ci] : null;
            if (offsets == null || si < 0 || si >= offsets.Count) return 0.0;
            return offsets[si];
        }

        public double[] GetDisplaySignalData(int ci, int si)
        {
            if (ChartSignalData == null || ci < 0 || ci >= ChartSignalData.Length) return null;
            var data = ChartSignalData[ci];
            if (data == null || si < 0 || si >= data.Count) return null;
            // This returns null for invalid indices; otherwise it returns the raw array with scale
            // and offset applied through AnalysisMath.
            return Services.AnalysisMath.ApplyScaleOffset(data[si], GetSignalScale(ci, si), GetSignalOffset(ci, si));
        }

        public double ApplyDisplayTransform(int ci, int si, double rawValue)
        {
            // For example, raw 2 with scale 3 and offset 1 gives 7.
            return rawValue * GetSignalScale(ci, si) + GetSignalOffset(ci, si);
        }

        public bool TryGetDisplayMinMax(int ci, int si, out double min, out double max)
        {
            min = 0; max = 0;
            var stat = Stats?.FirstOrDefault(s => s.ChartIndex == ci && s.SignalIndex == si);
            // Stats is null before ComputeStats and has no entry for empty signals; in both cases
            // the method returns false with min and max set to 0.
            if (stat == null) return false;
            double s = GetSignalScale(ci, si), o = GetSignalOffset(ci, si);
            double a = stat.Min * s + o, b = stat.Max * s + o;
            // A negative scale flips the order, so the results are sorted. For example, raw 1 to 4
            // with scale -2 gives -2 and -8, so min is -8 and max is -2.
            min = Math.Min(a, b); max = Math.Max(a, b);
            return true;
        }
        public string[] ChartTitles { get; set; }
        public double[] TimeTicks { get; set; }
        public bool[] GapFlags { get; set; }
        public int TotalSamples { get; set; }
        public double PeriodMs { get; set; } = 1.0;
        public string SessionId { get; set; }

        public DateTime RecordedDate => RecordedAt.Date;

        public string GroupKey
        {
            get
            {
                // A null or empty name table returns a fixed placeholder text.
                if (ChartSignalNames == null || ChartSignalNames.Length == 0)
                    return "(설정 없음)";
                // For example, names [[A,B],[]] give "Ch1: A,B | Ch2: ". Blank names are dropped
                // and null lists count as empty.
                return string.Join(" | ",
                    ChartSignalNames.Select((names, i) =>
                        $"Ch{i + 1}: {string.Join(",", (names ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)))}"));
            }
        }

        public static List<string> OrderGroupKeys(IEnumerable<RtMeasurementRecord> records)
        {
            // Grouping is delegated to RecordGrouping, with GroupKey as the key and RecordedAt as
            // the time for ordering.
            return RecordGrouping.OrderGroupKeys(records, r => r.GroupKey, r => r.RecordedAt);
        }

        public string SignalSummary
        {
            get
            {
                if (ChartSignalNames == null) return "";
                // This lists the distinct non-blank names across all charts, in first-seen order,
                // joined with commas.
                return string.Join(", ",
                    ChartSignalNames.Where(c => c != null).SelectMany(c => c).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
            }
        }

        public List<RtSignalStat> Stats { get; private set; }

        public void ComputeStats()
        {
            // Each call replaces Stats with a new list, so older results are discarded; with no
            // data, Stats stays empty.
            Stats = new List<RtSignalStat>();
            if (ChartSignalData == null) return;

            for (int ci = 0; ci < ChartSignalData.Length; ci++)
            {
                List<double[]> signals = ChartSignalData[ci];
                if (signals == null) continue;

                for (int si = 0; si < signals.Count; si++)
                {
                    double[] data = signals[si];
                    // Null or empty arrays add no entry, so TryGetDisplayMinMax reports false for
                    // them.
                    if (data == null || data.Length == 0) continue;

                    // These seeds make the first sample set both min and max. For example, samples
                    // 3, -1, 5 give min -1, max 5, P2P 6 and mean 7/3.
                    double min = double.MaxValue, max = double.MinValue, sum = 0;
                    for (int k = 0; k < data.Length; k++)
                    {
                        if (data[k] < min) min = data[k];
                        if (data[k] > max) max = data[k];
                        sum += data[k];
                    }
                    Stats.Add(new RtSignalStat
                    {
                        ChartIndex = ci, SignalIndex = si,
                        Min = min, Max = max,
                        P2P = max - min, Mean = sum / data.Length
                    });
                }
            }
        }
    }

        /// <summary>
        /// These are six plain text slots for chart columns; DisplayName supplies the header text
        /// for components that read that attribute.
        /// </summary>
        public class RecordGroupSignalInfo
    {
        [System.ComponentModel.DisplayName("Chart 1")]
        public string Chart1 {  get; set; } = "";
        [System.ComponentModel.DisplayName("Chart 2")]
        public string Chart2 { get; set; } = "";
        [System.ComponentModel.DisplayName("Chart 3")]
        public string Chart3 { get; set; } = "";
        [System.ComponentModel.DisplayName("Chart 4")]
        public string Chart4 { get; set; } = "";
        [System.ComponentModel.DisplayName("Chart 5")]
        public string Chart5 { get; set; } = "";
        [System.ComponentModel.DisplayName("Chart 6")]
        public string Chart6 { get; set; } = "";
    }
}
