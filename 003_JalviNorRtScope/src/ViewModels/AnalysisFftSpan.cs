/*
 * Holds an observable start and end value that both begin as NaN, meaning unset. Each setter
 * raises a change only when the value differs. Because NaN.Equals(NaN) is true, assigning NaN
 * again raises nothing.
 */
using System;

namespace JalviNor.RtScope.ViewModels
{
    public class AnalysisFftSpan : ObservableObject
    {
        private double _start = double.NaN;
        public double Start
        {
            get => _start;
            set
            {
                if (_start.Equals(value)) return;
                _start = value;
                OnPropertyChanged(nameof(Start));
            }
        }

        private double _end = double.NaN;
        public double End
        {
            get => _end;
            set
            {
                if (_end.Equals(value)) return;
                _end = value;
                OnPropertyChanged(nameof(End));
            }
        }

        /// <summary>
        /// For example, Start 2 and End 5 gives true, while End 2 or either end left at NaN gives
        /// false, so a zero-width span never counts.
        /// </summary>
        public bool HasValue => !double.IsNaN(_start) && !double.IsNaN(_end) && _end > _start;
    }
}
