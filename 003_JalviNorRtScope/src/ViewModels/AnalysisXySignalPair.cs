/*
 * Holds an observable pairing of an X variable with a Y variable to be plotted against each other,
 * together with visibility, colour, line width, axis and a channel index. Only code inside the
 * assembly may set the channel index. Each setter raises PropertyChanged only when the value
 * really changes, and a colour change also raises MediaColor so that colour bindings refresh.
 */
using System.Windows.Media;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    public class AnalysisXySignalPair : ObservableObject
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
                // MediaColor has no field of its own and is computed from ColorHex, so it has to
                // be announced here.
                OnPropertyChanged(nameof(MediaColor));
            }
        }

        public Color MediaColor
        {
            // Hex text that cannot be parsed yields the shared signal fallback colour instead of
            // an exception.
            get => ScopeVisuals.ToMediaColor(ColorHex, ScopeVisuals.SignalFallback);
            // Color.ToString gives #AARRGGBB text, which then flows through the ColorHex setter
            // and its notifications.
            set => ColorHex = value.ToString();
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

        private string _xVariableName;
        public string XVariableName
        {
            get => _xVariableName;
            set
            {
                if (_xVariableName == value) return;
                _xVariableName = value;
                OnPropertyChanged(nameof(XVariableName));
            }
        }

        private string _yVariableName;
        public string YVariableName
        {
            get => _yVariableName;
            set
            {
                if (_yVariableName == value) return;
                _yVariableName = value;
                OnPropertyChanged(nameof(YVariableName));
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
        /// The default is the Left constant; other strings are stored unchanged.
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
    }
}
