/*
 * Provides the change-notification base for the view models, a signal base that holds per-signal
 * cursor values and min/max, and a generic chart view model base that holds two cursor times, R1
 * and R2. Every setter goes through SetField, which raises PropertyChanged only on a real change.
 * Read-only derived values (CursorDiff, CursorFreq) have no setter of their own, so the setters
 * that feed them raise their notifications explicitly.
 */
using ScottPlot;
using ScottPlot.Plottables;
using System.Collections.ObjectModel;
using System;
using System.Windows;
using System.ComponentModel;

namespace JalviNor.RtScope.ViewModels
{
    /// <summary>
    /// INotifyPropertyChanged 공통 구현
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Uses the default equality comparer for T. On an equal value it returns false and raises
        /// nothing, so callers chain dependent notifications only after a real change. name
        /// defaults to the calling property via CallerMemberName.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// 시그널 데이터 공통
    /// </summary>
    public abstract class ScopeSignalBase : ObservableObject
    {
        private double _cursorA, _cursorB, _maxValue, _minValue;

        public double CursorA
        {
            get => _cursorA;
            // CursorDiff is computed from both cursors, so its change must be announced here and
            // in CursorB's setter. The internal setter limits writes to this assembly.
            internal set { if (SetField(ref _cursorA, value)) OnPropertyChanged(nameof(CursorDiff)); }
        }

        public double CursorB
        {
            get => _cursorB;
            internal set { if (SetField(ref _cursorB, value)) OnPropertyChanged(nameof(CursorDiff)); }
        }

        public double CursorDiff => CursorB - CursorA;
        public double MaxValue { get => _maxValue; internal set => SetField(ref _maxValue, value); }
        public double MinValue { get => _minValue; internal set => SetField(ref _minValue, value); }
    }

    /// <summary>
    /// UI 바인딩 전용 공통 ViewModel 베이스 클래스
    /// </summary>
    public abstract class ScopeChartViewModelBase<TSignal> : ObservableObject where TSignal : ScopeSignalBase
    {
        private string _title;
        private double _r1, _r2;

        public string Title { get => _title; set => SetField(ref _title, value); }
        public double R1
        {
            get => _r1;
            set { if (SetField(ref _r1, value)) RaiseCursorDerived(); }
        }
        public double R2
        {
            get => _r2;
            set { if (SetField(ref _r2, value)) RaiseCursorDerived(); }
        }
        public ObservableCollection<TSignal> Signals { get; set; } = new ObservableCollection<TSignal>();

        public ScottPlot.WPF.WpfPlot PlotControl { get; set; }

        public double CursorDiff => R2 - R1;

        /// <summary>(R2 - R1)의 역수 [Hz]. 두 커서 시간 간격으로부터 도출되는 주파수.</summary>
        public double CursorFreq =>
            Math.Abs(R2 - R1) > 1e-12 ? 1.0 / Math.Abs(R2 - R1) : double.NaN;

        /// <summary>
        /// Called after R1 or R2 changes. Example: R1=0.1, R2=0.3 gives CursorDiff 0.2 and
        /// CursorFreq 5 Hz; a gap of 1e-12 or less yields NaN instead of dividing by zero.
        /// </summary>
        private void RaiseCursorDerived()
        {
            OnPropertyChanged(nameof(CursorDiff));
            OnPropertyChanged(nameof(CursorFreq));
        }
    }
}
