/*
 * Edits the X and Y axis position lists in one grid, with one row per index up to the longer list
 * and blank cells where a list is shorter. Apply parses every cell that falls inside its own
 * list's length. It stops at the first value it cannot parse and shows a warning. Only when all
 * cells parse does it publish both result arrays and close with a true result.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace JalviNor.ErrorMap.Views
{
    /// <summary>
    /// X/Y 축 Error Map 위치값을 직접 입력할 수 있는 다이얼로그.
    /// </summary>
    public partial class ErrorMap2DPosEditDialog : Window
    {
        public class PosItem
        {
            public string Index { get; set; }
            public string XPos { get; set; }
            public string YPos { get; set; }
        }

        private readonly ObservableCollection<PosItem> _items = new ObservableCollection<PosItem>();
        private readonly int _xCount;
        private readonly int _yCount;

        public double[] ResultXPositions { get; private set; }
        public double[] ResultYPositions { get; private set; }

        public ErrorMap2DPosEditDialog(double[] xPositions, double[] yPositions)
        {
            InitializeComponent();
            _xCount = xPositions.Length;
            _yCount = yPositions.Length;
            // For example, 5 X and 3 Y positions give 5 rows, and rows 3 and 4 have empty Y cells.
            int maxCount = Math.Max(_xCount, _yCount);
            for (int i = 0; i < maxCount; i++)
            {
                _items.Add(new PosItem
                {
                    Index = i.ToString(),
                    XPos = i < _xCount ? xPositions[i].ToString("F4", CultureInfo.InvariantCulture) : string.Empty,
                    YPos = i < _yCount ? yPositions[i].ToString("F4", CultureInfo.InvariantCulture) : string.Empty,
                });
            }
            PosDataGrid.ItemsSource = _items;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // Commit the row being edited so its typed text reaches the PosItem before parsing.
            PosDataGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

            // Result lengths are fixed to the input counts, and cells past a list's count are
            // never read.
            var xResult = new double[_xCount];
            var yResult = new double[_yCount];

            for (int idx = 0; idx < _items.Count; idx++)
            {
                var item = _items[idx];
                if (idx < _xCount)
                {
                    if (!TryParseDouble(item.XPos, out double xv))
                    {
                        MessageBox.Show(
                            string.Format("X 위치값 인덱스 {0} 를 파싱할 수 없습니다: \"{1}\"", idx, item.XPos),
                            "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Nothing is assigned on failure, so the Result properties keep their
                        // previous values and the dialog stays open.
                        return;
                    }
                    xResult[idx] = xv;
                }
                if (idx < _yCount)
                {
                    if (!TryParseDouble(item.YPos, out double yv))
                    {
                        MessageBox.Show(
                            string.Format("Y 위치값 인덱스 {0} 를 파싱할 수 없습니다: \"{1}\"", idx, item.YPos),
                            "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    yResult[idx] = yv;
                }
            }

            ResultXPositions = xResult;
            ResultYPositions = yResult;
            // Setting DialogResult closes the dialog when it was opened with ShowDialog.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static bool TryParseDouble(string s, out double value)
        {
            // Invariant culture is tried first, so "1.5" always parses. Current culture is the
            // fallback, for example "1,5" under a comma-decimal culture.
            return double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value)
                || double.TryParse(s,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out value);
        }
    }
}
