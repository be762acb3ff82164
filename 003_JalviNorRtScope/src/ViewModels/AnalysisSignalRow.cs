/*
 * Defines the axis name strings and helpers that map other text onto them, plus an observable row
 * that describes one signal in an analysis plot. The user sets the row's visibility, colour, axis,
 * width, preprocessing, scale and offset. The cursor, peak and min/max texts and the channel index
 * can only be set from inside the assembly, so the UI can only read them. Every setter compares
 * against the stored value and raises PropertyChanged only on a real change.
 */
using System;
using System.Windows.Media;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    public static class AnalysisAxis
    {
        public const string Left = "Y-Left";
        public const string Right = "Y-Right";
        public const string Both = "Y-Both";

        /// <summary>
        /// This is an exact, case-sensitive match, so only the Right string counts as the right
        /// axis.
        /// </summary>
        public static bool IsRight(string yAxis) => yAxis == Right;

        /// <summary>
        /// Any text other than Right becomes Left, including null and Both; for example,
        /// Normalize("Y-Both") returns "Y-Left".
        /// </summary>
        public static string Normalize(string yAxis) => yAxis == Right ? Right : Left;
        /// <summary>
        /// Zero lines keep Both as a third choice, and null or unrecognised text falls back to
        /// Left.
        /// </summary>
        public static string NormalizeZeroLineAxis(string value) => value == Right ? Right : (value == Both ? Both : Left);
        /// <summary>
        /// Both makes this method and ZeroLineUsesRight return true, so both axes get a zero line;
        /// Left and Right each turn on only their own side.
        /// </summary>
        public static bool ZeroLineUsesLeft(string value) => value != Right;
        public static bool ZeroLineUsesRight(string value) => value != Left;

    }

    public class AnalysisSignalRow : ObservableObject
    {
        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        private string _colorHex = "#3399FF";
        public string ColorHex
        {
            get => _colorHex;
            set
            {
                if (_colorHex == value) return;
                _colorHex = value;
                OnPropertyChanged(nameof(ColorHex));
                // MediaColor is derived from ColorHex, so it is raised too; this keeps a colour
                // picker bound to MediaColor in step with the hex text.
                OnPropertyChanged(nameof(MediaColor));
            }
        }

        public Color MediaColor
        {
            // ScopeVisuals parses the hex text and returns the signal fallback colour when the
            // text cannot be used.
            get => ScopeVisuals.ToMediaColor(ColorHex, ScopeVisuals.SignalFallback);
            // A WPF Color formats as #AARRGGBB, so picking a colour stores an alpha-prefixed hex
            // and goes through the ColorHex setter, which raises both notifications.
            set => ColorHex = value.ToString();
        }

        /// <summary>
        /// The cursor, peak and min/max texts hold display strings that code in the same assembly
        /// fills in; they start as null until that code sets them.
        /// </summary>
        private string _cursorAText;
        public string CursorAText
        {
            get => _cursorAText;
            internal set
            {
                if (_cursorAText == value) return;
                _cursorAText = value;
                OnPropertyChanged(nameof(CursorAText));
            }
        }

        private string _cursorBText;
        public string CursorBText
        {
            get => _cursorBText;
            internal set
            {
                if (_cursorBText == value) return;
                _cursorBText = value;
                OnPropertyChanged(nameof(CursorBText));
            }
        }

        private string _peakFreqText;
        public string PeakFreqText
        {
            get => _peakFreqText;
            internal set
            {
                if (_peakFreqText == value) return;
                _peakFreqText = value;
                OnPropertyChanged(nameof(PeakFreqText));
            }
        }

        private string _peakValueText;
        public string PeakValueText
        {
            get => _peakValueText;
            internal set
            {
                if (_peakValueText == value) return;
                _peakValueText = value;
                OnPropertyChanged(nameof(PeakValueText));
            }
        }

        private string _minValueText;
        public string MinValueText
        {
            get => _minValueText;
            internal set
            {
                if (_minValueText == value) return;
                _minValueText = value;
                OnPropertyChanged(nameof(MinValueText));
            }
        }

        private string _maxValueText;
        public string MaxValueText
        {
            get => _maxValueText;
            internal set
            {
                if (_maxValueText == value) return;
                _maxValueText = value;
                OnPropertyChanged(nameof(MaxValueText));
            }
        }

        private int _channelIndex;
        public int ChannelIndex
        {
            get => _channelIndex;
            internal set
            {
                if (_channelIndex == value) return;
                _channelIndex = value;
                OnPropertyChanged(nameof(ChannelIndex));
            }
        }

        private string _variableName;
        public string VariableName
        {
            get => _variableName;
            set
            {
                if (_variableName == value) return;
                _variableName = value;
                OnPropertyChanged(nameof(VariableName));
            }
        }

        private int _lineWidth = 2;
        public int LineWidth
        {
            get => _lineWidth;
            set
            {
                if (_lineWidth == value) return;
                _lineWidth = value;
                OnPropertyChanged(nameof(LineWidth));
            }
        }

        /// <summary>
        /// New rows start on the left axis; the value is stored as given, and the AnalysisAxis
        /// helpers interpret it later.
        /// </summary>
        private string _yAxis = AnalysisAxis.Left;
        public string YAxis
        {
            get => _yAxis;
            set
            {
                if (_yAxis == value) return;
                _yAxis = value;
                OnPropertyChanged(nameof(YAxis));
            }
        }

        private AnalysisMath.SignalPreprocessType _preprocess;
        public AnalysisMath.SignalPreprocessType Preprocess
        {
            get => _preprocess;
            set
            {
                if (_preprocess == value) return;
                _preprocess = value;
                OnPropertyChanged(nameof(Preprocess));
            }
        }

        /// <summary>
        /// The defaults of scale 1 and offset 0 leave values unchanged. Equals is used so that a
        /// repeated NaN does not notify again.
        /// </summary>
        private double _scale = 1.0;
        public double Scale
        {
            get => _scale;
            set
            {
                if (_scale.Equals(value)) return;
                _scale = value;
                OnPropertyChanged(nameof(Scale));
            }
        }

        private double _offset = 0.0;
        public double Offset
        {
            get => _offset;
            set
            {
                if (_offset.Equals(value)) return;
                _offset = value;
                OnPropertyChanged(nameof(Offset));
            }
        }

        /// <summary>
        /// The constructor writes the field directly, so building a row raises no PropertyChanged.
        /// </summary>
        public AnalysisSignalRow(string variableName = null)
        {
            _variableName = variableName;
        }
    }
}
