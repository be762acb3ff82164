/*
 * Provides a serializable copy of a scope signal's settings with conversions in both directions,
 * plus the concrete scope chart view model fixed to RtScopeSignal.
 */
using System;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    [Serializable]
    public class RtScopeSignalConfig
    {
        /// <summary>
        /// This index is 0-based, and ToSignal adds 1. The copy constructor does not set it, so it
        /// must be assigned separately.
        /// </summary>
        public int ChartIndex { get; set; }
        public string ColorHex { get; set; }
        public bool IsActive { get; set; }
        public string VariableName { get; set; }
        public string VariableType { get; set; }
        public string YAxis { get; set; } = "Y-Left";
        public int LineWidth { get; set; }

        public RtScopeSignalConfig() { }

        public RtScopeSignalConfig(RtScopeSignal vm)
        {
            ColorHex = vm.ColorHex;
            IsActive = vm.IsActive;
            VariableName = vm.VariableName;
            VariableType = vm.VariableType;
            LineWidth = vm.LineWidth;
            YAxis = vm.YAxis;
        }

        /// <summary>
        /// A null or empty YAxis becomes "Y-Left", and a stored ChartIndex of 0 becomes chart 1.
        /// </summary>
        public RtScopeSignal ToSignal() => new RtScopeSignal
        {
            ColorHex = ColorHex,
            IsActive = IsActive,
            VariableName = VariableName,
            VariableType = VariableType,
            LineWidth = LineWidth,
            YAxis = string.IsNullOrEmpty(YAxis) ? "Y-Left" : YAxis,
            ChartIndex = ChartIndex + 1
        };
    }

    /// <summary>
    /// The class adds no members; it only fixes the signal type for ScopeChartViewModelBase.
    /// </summary>
    public class RtScopeViewModel : ScopeChartViewModelBase<RtScopeSignal>
    {
    }
}
