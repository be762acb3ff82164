using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Plottables;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// RtScopeView 의 캔버스 커서 / 호버 상태를 VM 별로 보관한다.
    /// </summary>
    internal class RtScopeCanvasLayer
    {
        /// <summary>VM 의 커서 쌍(없으면 새로 만든다).</summary>
        public ScopeCursorPair CursorOf(RtScopeViewModel vm)
        {
            // A missing entry is created and stored, so each VM always gets back the same pair
            // instance.
            if (!_cursors.TryGetValue(vm, out var pair))
                _cursors[vm] = pair = new ScopeCursorPair();
            return pair;
        }

        /// <summary>VM 과 관련된 모든 캔버스 상태를 제거한다.</summary>
        public void Forget(RtScopeViewModel vm)
        {
            // Every dictionary keyed by the VM must be cleared here, or entries for a removed VM
            // stay referenced.
            _cursors.Remove(vm);
            HoverCrosshairs.Remove(vm);
            HoverLabels.Remove(vm);
            YrAxes.Remove(vm);
        }

        /// <summary>
        /// Resets state for all VMs at once; any new per-VM dictionary must be added here and in
        /// Forget.
        /// </summary>
        public void Clear()
        {
            _cursors.Clear();
            HoverCrosshairs.Clear();
            HoverLabels.Clear();
            YrAxes.Clear();
        }

        private readonly Dictionary<RtScopeViewModel, ScopeCursorPair> _cursors =
            new Dictionary<RtScopeViewModel, ScopeCursorPair>();

        /// <summary>캔버스 호버를 따라다니는 십자선.</summary>
        public readonly Dictionary<RtScopeViewModel, Crosshair> HoverCrosshairs =
            new Dictionary<RtScopeViewModel, Crosshair>();

        /// <summary>호버 라벨.</summary>
        public readonly Dictionary<RtScopeViewModel, Text> HoverLabels =
            new Dictionary<RtScopeViewModel, Text>();

        /// <summary>VM 별 보조 Y 축.</summary>
        public readonly Dictionary<RtScopeViewModel, IYAxis> YrAxes =
            new Dictionary<RtScopeViewModel, IYAxis>();
    }
}
