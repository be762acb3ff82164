/*
 * RtSpScopeSignal holds one SP chart row's settings and raises change notifications,
 * RtSpScopeViewModel is the chart that shows those rows under the title "SP Chart", and
 * RtSpScopeSignalConfig is a serializable copy of a row's settings without data. A profile is
 * saved by building a config from each signal and restored by calling ToSignal with the row's
 * channel index. Axis and SpIndex turn negative values into 0, and VariableKey turns null into "".
 * SpVariableName and IsUsed are computed, so the setters of their inputs notify them.
 */
using JalviNor.RtScope.Services;
using System;

namespace JalviNor.RtScope.ViewModels
{
    public class RtSpScopeSignal : ScopeSignalBase
    {
        private int _channelIndex;
        private bool _isActive = true;
        private string _colorHex = "#FFFF00";
        private int _lineWidth = 1;
        private string _yAxis = "Y-Left";
        private int _axis;
        private int _spIndex;
        private string _variableKey = "";
        private double _scale = 1.0;
        private double _offset;

        public int ChannelIndex
        {
            get => _channelIndex;
            set => SetField(ref _channelIndex, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetField(ref _isActive, value);
        }

        public string ColorHex
        {
            get => _colorHex;
            set
            {
                // MediaColor and MediaColorBrush are computed from the hex text with ScopeVisuals
                // fallback colors, so both are notified only when SetField reports a change.
                if (!SetField(ref _colorHex, value)) return;
                OnPropertyChanged(nameof(MediaColor));
                OnPropertyChanged(nameof(MediaColorBrush));
            }
        }

        public System.Windows.Media.Color MediaColor
        {
            get => ScopeVisuals.ToMediaColor(ColorHex, ScopeVisuals.SignalFallback);
            // WPF Color.ToString gives "#AARRGGBB", so a color set here is stored with its alpha
            // part.
            set => ColorHex = value.ToString();
        }

        public System.Windows.Media.SolidColorBrush MediaColorBrush =>
            ScopeVisuals.ToBrush(ColorHex, ScopeVisuals.SwatchFallback);

        public int LineWidth
        {
            get => _lineWidth;
            set => SetField(ref _lineWidth, value);
        }

        public string YAxis
        {
            get => _yAxis;
            set => SetField(ref _yAxis, value);
        }

        /// <summary>SP 축 인덱스(0 시작, axes[N]에 대응). 값을 바꾸면 SpVariableName도 함께 갱신된다.</summary>
        public int Axis
        {
            get => _axis;
            set
            {
                // A negative value is stored as 0 (-3 becomes 0), and SpVariableName is notified
                // only when the stored value actually changes.
                if (!SetField(ref _axis, Math.Max(0, value))) return;
                OnPropertyChanged(nameof(SpVariableName));
            }
        }

        /// <summary>SP 인덱스(0 시작, 음수는 0으로).</summary>
        public int SpIndex
        {
            get => _spIndex;
            set => SetField(ref _spIndex, Math.Max(0, value));
        }

        /// <summary>선택한 SP 축-로컬 variable의 키.</summary>
        public string VariableKey
        {
            get => _variableKey;
            set
            {
                // Null is stored as "", so IsUsed is false and SpVariableName is built from an
                // empty key.
                if (!SetField(ref _variableKey, value ?? "")) return;
                OnPropertyChanged(nameof(IsUsed));
                OnPropertyChanged(nameof(SpVariableName));
            }
        }

        /// <summary>곱하는 비율(기본 1).</summary>
        public double Scale
        {
            get => _scale;
            set => SetField(ref _scale, value);
        }

        /// <summary>곱한 뒤 더하는 값(기본 0).</summary>
        public double Offset
        {
            get => _offset;
            set => SetField(ref _offset, value);
        }

        /// <summary>
        /// Built from Axis and VariableKey on each read; the setters of both notify it.
        /// </summary>
        public string SpVariableName => RtSpVariableCatalog.BuildSpVariableName(Axis, VariableKey);

        public bool IsUsed => !string.IsNullOrEmpty(VariableKey);
    }

    public class RtSpScopeViewModel : ScopeChartViewModelBase<RtSpScopeSignal>
    {
        public RtSpScopeViewModel()
        {
            Title = "SP Chart";
        }
    }

    // ---------------------------- Profile DTOs ----------------------------

    /// <summary>Serializable settings for one SP-chart row (no data arrays).</summary>
    [Serializable]
    public class RtSpScopeSignalConfig
    {
        public int Axis { get; set; }
        /// <summary>
        /// A default of -1 here becomes 0 in ToSignal, and the signal's own setter also clamps it.
        /// </summary>
        public int SpIndex { get; set; } = -1;
        public string VariableKey { get; set; } = "";
        public string ColorHex { get; set; } = "#FFFF00";
        public int LineWidth { get; set; } = 1;
        public string YAxis { get; set; } = "Y-Left";
        public bool IsActive { get; set; } = true;

        public RtSpScopeSignalConfig() { }

        /// <summary>
        /// Every setting listed above is copied; ChannelIndex is not stored and is given back
        /// through ToSignal. Scale and Offset are not copied, so a rebuilt signal starts at 1 and
        /// 0.
        /// </summary>
        public RtSpScopeSignalConfig(RtSpScopeSignal vm)
        {
            Axis = vm.Axis;
            SpIndex = vm.SpIndex;
            VariableKey = vm.VariableKey;
            ColorHex = vm.ColorHex;
            LineWidth = vm.LineWidth;
            YAxis = vm.YAxis;
            IsActive = vm.IsActive;
        }

        /// <summary>
        /// The initializer runs through the signal's setters, so their clamping applies. An empty
        /// YAxis becomes "Y-Left" and a negative SpIndex becomes 0.
        /// </summary>
        public RtSpScopeSignal ToSignal(int channelIndex) => new RtSpScopeSignal
        {
            ChannelIndex = channelIndex,
            Axis = Axis,
            SpIndex = SpIndex >= 0 ? SpIndex : 0,
            VariableKey = VariableKey,
            ColorHex = ColorHex,
            LineWidth = LineWidth,
            YAxis = string.IsNullOrEmpty(YAxis) ? "Y-Left" : YAxis,
            IsActive = IsActive,
        };
    }
}
