/*
 * Manages a pair of draggable vertical cursor lines, A and B, on a ScottPlot WPF chart. Create
 * adds both lines; RemoveFrom or Discard drops them when the chart is rebuilt. Mouse handling runs
 * in order: TryBeginDrag picks a line within the pixel threshold and captures the mouse, TryDrag
 * moves only that line, and EndDrag clears the drag and releases the capture. UpdateHoverCursor
 * changes only the mouse cursor shape.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;

namespace JalviNor.RtScope.Services
{
    /// <summary>
    /// Cursor = 쌍으로 정의되는 수직선 2개(A/B) + 그 드래그.
    ///   - 마우스에서 픽셀 거리로 pick (±10px)
    ///   - 드래그 중에는 잡은 선만 이동
    /// </summary>
    internal class ScopeCursorPair
    {
        /// <summary>커서 A/B 선 색</summary>
        public static readonly Color LineColorA = Color.FromHex("#DD3333");
        public static readonly Color LineColorB = Color.FromHex("#3366DD");

        /// <summary>
        /// The distance is measured along X in screen pixels, so grabbing feels the same at any
        /// zoom level.
        /// </summary>
        private const double GrabThresholdPx = 10.0;

        private VerticalLine _lineA, _lineB;
        /// <summary>
        /// TryBeginDrag sets at most one of these flags.
        /// </summary>
        private bool _draggingA, _draggingB;

        public bool IsCreated => _lineA != null && _lineB != null;
        public bool IsDragging => _draggingA || _draggingB;

        /// <summary>선 참조를 정리(차트 재생성 시)</summary>
        public void Discard()
        {
            // Only drops the references; the lines stay on the plot if it is still in use, so call
            // RemoveFrom to take them off as well.
            _lineA = null;
            _lineB = null;
        }

        /// <summary>현재 Plot에서 커서 선을 제거한다</summary>
        public void RemoveFrom(WpfPlot plot)
        {
            if (plot != null)
            {
                if (_lineA != null) plot.Plot.Remove(_lineA);
                if (_lineB != null) plot.Plot.Remove(_lineB);
            }
            Discard();
        }

        public void Create(WpfPlot plot, double a, double b,
                           float lineWidth, LinePattern pattern, bool labelBold)
        {
            _lineA = AddLine(plot, a, LineColorA, lineWidth, pattern, labelBold);
            _lineB = AddLine(plot, b, LineColorB, lineWidth, pattern, labelBold);
        }

        private static VerticalLine AddLine(WpfPlot plot, double position, Color color,
                                            float lineWidth, LinePattern pattern, bool labelBold)
        {
            var line = plot.Plot.Add.VerticalLine(position);
            line.Color = color;
            line.LineWidth = lineWidth;
            line.LinePattern = pattern;
            // 라벨: 선과 같은 색 배경 + 흰색 글자
            line.LabelBackgroundColor = color;
            line.LabelFontColor = Colors.White;
            line.LabelBold = labelBold;
            // Kept out of the legend so the cursor lines don't appear next to the signal entries.
            line.ExcludeFromLegend = true;
            return line;
        }

        public void SetLabels(double a, double b, string format)
        {
            if (_lineA != null) _lineA.Text = a.ToString(format, CultureInfo.InvariantCulture);
            if (_lineB != null) _lineB.Text = b.ToString(format, CultureInfo.InvariantCulture);
        }

        public void MoveTo(double a, double b)
        {
            if (_lineA != null) _lineA.Position = a;
            if (_lineB != null) _lineB.Position = b;
        }

        /// <summary>마우스가 어느 선에 ±threshold px 이내면 그 선을 잡는다</summary>
        public bool TryBeginDrag(WpfPlot plot, Point mousePos)
        {
            if (!IsCreated) return false;
            // Line A is tested first, so when both lines lie within the threshold (for example
            // when they overlap), A is the one grabbed.
            if (IsNear(plot, mousePos.X, _lineA.Position)) _draggingA = true;
            else if (IsNear(plot, mousePos.X, _lineB.Position)) _draggingB = true;
            else return false;
            // Capturing the mouse keeps move and up events coming while the pointer leaves the
            // control during a drag.
            plot.CaptureMouse();
            return true;
        }

        /// <summary>잡은 선을 마우스 위치로 옮긴다. 옮긴 x 좌표를 돌려준다.</summary>
        public bool TryDrag(WpfPlot plot, Point mousePos, out double x)
        {
            x = 0;
            if (!IsDragging) return false;
            plot.Cursor = Cursors.SizeWE;
            // Converts the mouse pixel into a data X coordinate, so the line follows the pointer
            // at any zoom level.
            x = plot.Plot.GetCoordinates(new Pixel(mousePos.X, mousePos.Y)).X;
            if (_draggingA && _lineA != null) _lineA.Position = x;
            else if (_draggingB && _lineB != null) _lineB.Position = x;
            return true;
        }

        /// <summary>
        /// Returns 0 when the lines have not been created.
        /// </summary>
        public double PositionA => _lineA?.Position ?? 0;
        public double PositionB => _lineB?.Position ?? 0;

        public void EndDrag(WpfPlot plot)
        {
            _draggingA = false;
            _draggingB = false;
            plot.Cursor = Cursors.Arrow;
            plot.ReleaseMouseCapture();
        }

        /// <summary>드래그 중이 아닐 때 선 위 호버 시 커서 모양만 바꾼다</summary>
        public void UpdateHoverCursor(WpfPlot plot, Point mousePos)
        {
            if (!IsCreated) return;
            plot.Cursor = IsNear(plot, mousePos.X, _lineA.Position) || IsNear(plot, mousePos.X, _lineB.Position)
                ? Cursors.SizeWE : Cursors.Arrow;
        }

        private static bool IsNear(WpfPlot plot, double mouseX, double linePosition)
        {
            // Y is fixed at 0 because only the line's horizontal pixel position matters; the
            // strict comparison means exactly 10 px away does not count as near.
            double pixX = plot.Plot.GetPixel(new Coordinates(linePosition, 0)).X;
            return System.Math.Abs(mouseX - pixX) < GrabThresholdPx;
        }
    }
}
