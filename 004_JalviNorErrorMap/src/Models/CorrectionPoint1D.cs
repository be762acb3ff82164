/*
 * Holds one row of a one-dimensional correction table: an index, a position, a correction value
 * and a boundary-row flag. Each setter stores the value and raises PropertyChanged with that
 * property's name, but only when the new value differs, so bound views refresh without redundant
 * notifications.
 */
using System.ComponentModel;

namespace JalviNor.ErrorMap.Models
{
    public class CorrectionPoint1D : INotifyPropertyChanged
    {
        private int _index;
        private double _position;
        private double _correction;
        private bool _isBoundaryRow;

        public int Index
        {
            get => _index;
            set { if (_index != value) { _index = value; OnPropertyChanged(nameof(Index)); } }
        }

        public double Position
        {
            get => _position;
            set { if (_position != value) { _position = value; OnPropertyChanged(nameof(Position)); } }
        }

        public double Correction
        {
            get => _correction;
            // The double comparison is exact, so any difference, however small, raises the
            // notification.
            set { if (_correction != value) { _correction = value; OnPropertyChanged(nameof(Correction)); } }
        }

        /// <summary>
        /// 경계 행 여부.
        /// </summary>
        public bool IsBoundaryRow
        {
            get => _isBoundaryRow;
            set { if (_isBoundaryRow != value) { _isBoundaryRow = value; OnPropertyChanged(nameof(IsBoundaryRow)); } }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
