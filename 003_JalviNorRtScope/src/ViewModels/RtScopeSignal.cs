/*
 * Observable settings for one live scope signal on top of ScopeSignalBase: scale, offset, colour,
 * active flag, chart and channel placement, variable name and type, axis and width. Setters raise
 * a change only when the value differs, and they also raise the derived properties. A colour
 * change refreshes MediaColor and MediaColorBrush, and a chart, channel or name change refreshes
 * ChannelDisplayLabel.
 */
using System.Windows.Media;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    public class RtScopeSignal : ScopeSignalBase
    {
        private double _scale = 1.0;
        public double Scale
        {
            get => _scale;
            set
            {
                // The == comparison treats NaN as unequal to itself, so assigning NaN notifies
                // every time.
                if (_scale == value) return;
                _scale = value;
                OnPropertyChanged("Scale");
            }
        }

        private double _offset = 0.0;
        public double Offset
        {
            get => _offset;
            set
            {
                if (_offset == value) return;
                _offset = value;
                OnPropertyChanged("Offset");
            }
        }

        private string _colorHex = "#FFFF00";
        public string ColorHex
        {
            get => _colorHex;
            set
            {
                if (!SetField(ref _colorHex, value)) return;

                OnPropertyChanged("MediaColor");
                OnPropertyChanged("MediaColorBrush");
            }
        }

        public Color MediaColor
        {
            get => ScopeVisuals.ToMediaColor(ColorHex, ScopeVisuals.SignalFallback);
            // Color.ToString gives #AARRGGBB text, which then goes through the ColorHex setter and
            // raises both colour notifications.
            set => ColorHex = value.ToString();
        }

        public SolidColorBrush MediaColorBrush => ScopeVisuals.ToBrush(ColorHex, ScopeVisuals.SignalFallback);

        private bool _isActive = true;
        public bool IsActive
        {
            get => _isActive;
            set => SetField(ref _isActive, value);
        }

        /// <summary>
        /// The chart number is 1-based here; RtScopeSignalConfig.ToSignal adds 1 to its stored
        /// index.
        /// </summary>
        private int _chartIndex = 1;
        public int ChartIndex
        {
            get => _chartIndex;
            set
            {
                if (SetField(ref _chartIndex, value))
                    OnPropertyChanged("ChannelDisplayLabel");
            }
        }

        private int _channelIndex;
        public int ChannelIndex
        {
            get => _channelIndex;
            internal set
            {
                if (SetField(ref _channelIndex, value))
                    OnPropertyChanged("ChannelDisplayLabel");
            }
        }

        /// <summary>
        /// For example, channel 2 on chart 1 named Speed reads "CH2 (Chart1): Speed"; a blank name
        /// shows a placeholder instead.
        /// </summary>
        public string ChannelDisplayLabel =>
            $"CH{ChannelIndex} (Chart{ChartIndex}): {(string.IsNullOrWhiteSpace(VariableName) ? "(비어있음)" : VariableName)}";

        private string _variableName = "";
        public string VariableName
        {
            get => _variableName;
            set
            {
                if (SetField(ref _variableName, value))
                    OnPropertyChanged("ChannelDisplayLabel");
            }
        }

        private string _variableType = "Real";
        public string VariableType
        {
            get => _variableType;
            set => SetField(ref _variableType, value);
        }

        /// <summary>
        /// The default text matches AnalysisAxis.Left.
        /// </summary>
        private string _yAxis = "Y-Left";
        public string YAxis
        {
            get => _yAxis;
            set => SetField(ref _yAxis, value);
        }

        private int _lineWidth = 1;
        public int LineWidth
        {
            get => _lineWidth;
            set => SetField(ref _lineWidth, value);
        }
    }
}
