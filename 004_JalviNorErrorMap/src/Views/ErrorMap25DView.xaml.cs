/*
 * Edits a grid of Z correction values in a DevExpress grid and draws them as red up and blue down
 * arrows on a ScottPlot chart, one arrow per grid point. The view model supplies grid positions
 * and the Z table. The view listens to the view model's property changes and auto-scale requests
 * and to the table's RowChanged events, and it redraws through UpdateChart. Row edits are merged
 * by a 200 ms debounce timer. Subscriptions are dropped and rebuilt whenever DataContext changes,
 * but only once Loaded has fired. Grid handlers add column setup, boundary shading, clipboard copy
 * and paste with per-paste undo, and jog buttons that start and stop axis motion in the view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Utils;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using JalviNor.ErrorMap.ViewModels;

namespace JalviNor.ErrorMap.Views
{
    /// <summary>
    /// Interaction logic for ErrorMap25DView.xaml
    /// </summary>
    public partial class ErrorMap25DView : UserControl
    {
        /// <summary>
        /// Null whenever DataContext is not an ErrorMap25DViewModel, which is why every handler
        /// checks it before use.
        /// </summary>
        private ErrorMap25DViewModel _viewModel;
        /// <summary>
        /// Set in Loaded; before that, DataContext changes only store the view model, so the first
        /// subscription and draw wait until the control has loaded.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Kept so RowChanged can be detached from the exact table it was attached to, even after
        /// the view model has replaced ZCorrTable.
        /// </summary>
        private DataTable _subscribedZTable;
        /// <summary>
        /// Restarted on every row change, so a burst of edits such as a multi-cell paste causes a
        /// single redraw 200 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _chartDebounce;
        /// <summary>
        /// One-shot flag: the next UpdateChart that actually plots data auto-scales the axes and
        /// clears it, so ordinary edits keep the user's current zoom.
        /// </summary>
        private bool _autoScaleOnNextRender = false;

        // 스코프 토글
        private bool _scopeVisible = false;
        /// <summary>
        /// Widths restored when the scope is shown again; these defaults apply until the scope has
        /// been hidden once after being visible.
        /// </summary>
        private GridLength _savedSplitterWidth = new GridLength(5);
        private GridLength _savedChartWidth = new GridLength(2, GridUnitType.Star);

        // Vector field 설정
        private float _maxArrowLength = 25f;
        /// <summary>
        /// Only the value "Dark" selects dark colors; any other string gets the light palette.
        /// </summary>
        private string _currentTheme = "Light";

        /// <summary>
        /// Each entry reverts one whole paste; Ctrl+Z pops and runs the newest one.
        /// </summary>
        private readonly Stack<Action> _undoStack = new Stack<Action>();

        /// <summary>
        /// Returns the same color for every fraction, so a vector field is drawn in one fixed color
        /// whatever the arrow magnitude.
        /// </summary>
        private sealed class SolidColormap : IColormap
        {
            private readonly ScottPlot.Color _color;
            public string Name => "Solid";
            public SolidColormap(ScottPlot.Color color) => _color = color;
            public ScottPlot.Color GetColor(double fraction) => _color;
        }

        public ErrorMap25DView()
        {
            this.InitializeComponent();

            // A DispatcherTimer ticks on the UI thread, so the tick can touch the plot directly;
            // stopping first makes each burst fire only once.
            _chartDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _chartDebounce.Tick += (s, e) =>
            {
                _chartDebounce.Stop();
                UpdateChart();
            };

            this.DataContextChanged += OnDataContextChanged;
            // On load it subscribes and draws with auto-scale, reapplies the scope layout stored
            // in the view model, and takes the theme from ThemeService.
            this.Loaded += (s, e) =>
            {
                _isLoaded = true;
                ResubscribeChart();
                ApplyScopeState(_viewModel?.IsScopeVisible ?? false);
                _currentTheme = ThemeService.CurrentTheme;
                RefreshChartTheme();
            };
        }

        /// <summary>
        /// A null name falls back to "Light"; the chart is redrawn because the background dot color
        /// is chosen inside RenderArrow, not in RefreshChartTheme.
        /// </summary>
        public void SetTheme(string themeName)
        {
            _currentTheme = themeName ?? "Light";
            RefreshChartTheme();
            UpdateChart();
        }

        /// <summary>
        /// Replaces the resource brushes keyed LabelForeground, WarnBackground and ZAxisForeground.
        /// Grid cell styles are rebuilt because they hold their own warn brush instance rather than
        /// the resource. Then plot background and axis colors are set.
        /// </summary>
        private void RefreshChartTheme()
        {
            Resources["LabelForeground"] = new SolidColorBrush(
                _currentTheme == "Dark" ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(68, 68, 68));
            Resources["WarnBackground"] = new SolidColorBrush(GetWarnColor());
            Resources["ZAxisForeground"] = new SolidColorBrush(
                _currentTheme == "Dark" ? System.Windows.Media.Color.FromRgb(239, 83, 80) : System.Windows.Media.Color.FromRgb(183, 28, 28));

            // 격자 셀 보드 행 foreground 재적용 (테마 전환 시)
            if (ZCorrGrid != null)
                ApplyGridDisplayFormat(ZCorrGrid);

            // The resource brushes and grid styles above are still updated even when the chart
            // control is absent.
            if (CorrectionChart == null) return;

            var plot = CorrectionChart.Plot;
            if (_currentTheme == "Dark")
            {
                plot.FigureBackground.Color = ScottPlot.Color.FromHex("#181818");
                plot.DataBackground.Color = ScottPlot.Color.FromHex("#1f1f1f");
                plot.Axes.Color(ScottPlot.Color.FromHex("#d7d7d7"));
            }
            else
            {
                plot.FigureBackground.Color = ScottPlot.Colors.White;
                plot.DataBackground.Color = ScottPlot.Colors.White;
                plot.Axes.Color(ScottPlot.Colors.Black);
            }
            CorrectionChart.Refresh();
        }

        /// <summary>
        /// Detaches from the old view model first so its events no longer reach this view after the
        /// switch.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UnsubscribeChart();
            _viewModel = this.DataContext as ErrorMap25DViewModel;
            // Undo closures hold rows of the previous table, so they must not run against a new
            // context.
            _undoStack.Clear();
            if (_isLoaded)
            {
                ResubscribeChart();
                ApplyScopeState(_viewModel?.IsScopeVisible ?? false);
            }
        }

        /// <summary>
        /// Detaching first means repeated calls never attach a second handler; each resubscribe
        /// also forces an auto-scaled redraw.
        /// </summary>
        private void ResubscribeChart()
        {
            UnsubscribeChart();
            if (_viewModel == null) return;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.AutoScaleRequested += OnAutoScaleRequested;
            SubscribeToTables();
            _autoScaleOnNextRender = true;
            UpdateChart();
        }

        /// <summary>
        /// Stopping the timer keeps a pending tick from redrawing after the handlers are gone.
        /// </summary>
        private void UnsubscribeChart()
        {
            _chartDebounce.Stop();
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.AutoScaleRequested -= OnAutoScaleRequested;
            }
            UnsubscribeFromTables();
        }

        /// <summary>
        /// Only ZCorrTable is watched; a null table simply leaves nothing subscribed.
        /// </summary>
        private void SubscribeToTables()
        {
            UnsubscribeFromTables();
            _subscribedZTable = _viewModel?.ZCorrTable;
            if (_subscribedZTable != null) _subscribedZTable.RowChanged += OnTableRowChanged;
        }

        private void UnsubscribeFromTables()
        {
            if (_subscribedZTable != null) _subscribedZTable.RowChanged -= OnTableRowChanged;
            _subscribedZTable = null;
        }

        /// <summary>
        /// A new ZCorrTable means new rows and possibly new positions: the row handler moves to it,
        /// the chart auto-scales, and headers re-read their position labels.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ErrorMap25DViewModel.ZCorrTable))
            {
                SubscribeToTables();
                _autoScaleOnNextRender = true;
                UpdateChart();
                UpdateZCorrGridColumnHeaders();
            }
            else if (e.PropertyName == nameof(ErrorMap25DViewModel.GridDisplayFormat))
            {
                ApplyGridDisplayFormat(ZCorrGrid);
            }
        }

        /// <summary>
        /// Pushes the view model's format string into both DisplayFormat and Mask of every value
        /// column, skipping Y_Idx and _IsBoundary. Integer-named columns are X indices; index 0 and
        /// XCount-1 get whole-column shading. For example, with XCount 5, columns "0" and "4" are
        /// shaded.
        /// </summary>
        private void ApplyGridDisplayFormat(GridControl grid)
        {
            if (_viewModel == null) return;
            string fmt = _viewModel.GridDisplayFormat;
            int xLast = _viewModel.XCount - 1;
            var warnBrush = new System.Windows.Media.SolidColorBrush(GetWarnColor());

            foreach (GridColumn column in grid.Columns)
            {
                if (column.FieldName == "Y_Idx" || column.FieldName == "_IsBoundary") continue;

                if (column.EditSettings is TextEditSettings settings)
                {
                    settings.DisplayFormat = fmt;
                    settings.Mask = fmt;
                }

                if (int.TryParse(column.FieldName, out int x))
                {
                    column.CellStyle = BuildCorrCellStyle(warnBrush, x == 0 || x == xLast);
                }
            }
            // Forces existing cells to re-render with the new format and styles.
            grid.RefreshData();
        }

        private void OnTableRowChanged(object sender, DataRowChangeEventArgs e)
        {
            _chartDebounce.Stop();
            _chartDebounce.Start();
        }

        /// <summary>
        /// Clears and rebuilds the whole plot on each call. When grid data is missing or either
        /// axis has fewer than 2 positions, the chart is left empty but refreshed.
        /// </summary>
        private void UpdateChart()
        {
            if (_viewModel == null || CorrectionChart == null) return;
            var plot = CorrectionChart.Plot;
            plot.Clear();

            // zCorr is indexed [yIndex, xIndex], matching the loops in RenderArrow.
            var (xPos, yPos, zCorr) = _viewModel.GetGridData();

            if (xPos == null || yPos == null || zCorr == null)
            {
                CorrectionChart.Refresh();
                return;
            }

            int xCount = xPos.Length, yCount = yPos.Length;
            if (xCount < 2 || yCount < 2)
            {
                CorrectionChart.Refresh();
                return;
            }

            RenderArrow(plot, xPos, yPos, zCorr);

            // Auto-scaling happens after the plottables are added, so the limits cover the arrows
            // and dots just drawn.
            if (_autoScaleOnNextRender)
            {
                _autoScaleOnNextRender = false;
                plot.Axes.AutoScale();
            }
            CorrectionChart.Refresh();
        }

        /// <summary>
        /// Splits cells into a positive and a negative vector field. Each field's maximum arrow
        /// length is _maxArrowLength scaled by that field's largest magnitude over the global
        /// largest, so the single biggest value gets the full length. With maxPos 0.02, maxNeg 0.01
        /// and length 25, red arrows max at 25 and blue at 12.5.
        /// </summary>
        private void RenderArrow(ScottPlot.Plot plot, double[] xPos, double[] yPos, double[,] zCorr)
        {
            int xCount = xPos.Length, yCount = yPos.Length;

            // Arrow는 scottplot 4.1 02. Quiver 참조.
            // Vector field는 02. Quiver > Vector Field Quiver.

            // Vector field가 X/Y arrow tip을 잘라먹는 것 방지. ┌● ━━→ ●┐
            plot.Axes.AutoScaler = new ScottPlot.AutoScalers.FractionalAutoScaler(0.1, 0.15);

            // 양/음 화살표 별도 목록
            var posVectors = new List<RootedCoordinateVector>();   // +Z → 위 (→ red)
            var negVectors = new List<RootedCoordinateVector>();   // -Z → 아래 (→ blue)

            double globalMaxAbs = 0;
            double maxPos = 0, maxNeg = 0;

            for (int iy = 0; iy < yCount; iy++)
                for (int ix = 0; ix < xCount; ix++)
                {
                    // The global maximum counts every cell, so it equals the larger of maxPos and
                    // maxNeg.
                    double val = zCorr[iy, ix];
                    double absV = Math.Abs(val);
                    if (absV > globalMaxAbs) globalMaxAbs = absV;

                    // Each arrow is rooted at its grid point with no X component, so only its
                    // vertical direction and relative size carry the value.
                    var vec = new RootedCoordinateVector(
                        new ScottPlot.Coordinates(xPos[ix], yPos[iy]),
                        new Vector2(0f, (float)-val)  // Y축 반전
                    );

                    // Values within 1e-12 of zero get no arrow and do not raise maxPos or maxNeg,
                    // though they still get a background dot.
                    if (val > 1e-12)
                    {
                        posVectors.Add(vec);
                        if (val > maxPos) maxPos = val;
                    }
                    else if (val < -1e-12)
                    {
                        negVectors.Add(vec);
                        if (-val > maxNeg) maxNeg = -val;
                    }
                }

            // When false, no arrows are added and the title gets the "(all zero)" suffix; this
            // also avoids dividing by a zero globalMaxAbs.
            bool hasNonZero = globalMaxAbs > 1e-12;

            if (hasNonZero)
            {
                // +Z 화살표
                if (posVectors.Count > 0)
                {
                    var vectorFieldPos = plot.Add.VectorField(posVectors.ToArray());
                    // The ratio is at most 1 because globalMaxAbs is the largest absolute value
                    // over both signs.
                    vectorFieldPos.MaximumArrowLength = _maxArrowLength * (float)(maxPos / globalMaxAbs);
                    vectorFieldPos.Colormap = new SolidColormap(ScottPlot.Color.FromHex("#E53935"));
                }

                // -Z 화살표
                if (negVectors.Count > 0)
                {
                    var vectorFieldNeg = plot.Add.VectorField(negVectors.ToArray());
                    vectorFieldNeg.MaximumArrowLength = _maxArrowLength * (float)(maxNeg / globalMaxAbs);
                    vectorFieldNeg.Colormap = new SolidColormap(ScottPlot.Color.FromHex("#1565C0"));
                }
            }

            // 배경 격자점
            var px = new List<double>();
            // One dot per grid point, in row-major order, so zero cells remain visible.
            var py = new List<double>();
            for (int iy = 0; iy < yCount; iy++)
                for (int ix = 0; ix < xCount; ix++)
                {
                    px.Add(xPos[ix]);
                    py.Add(yPos[iy]);
                }
            var bg = plot.Add.Scatter(px.ToArray(), py.ToArray());
            // A width of 0 leaves only markers, with no line joining the points.
            bg.LineWidth = 0;
            bg.MarkerSize = 3;
            bg.Color = _currentTheme == "Dark" ? ScottPlot.Color.FromHex("#555555") : ScottPlot.Color.FromHex("#cccccc");

            // Falls back to "mm" when the view model gives no unit label.
            string unit = _viewModel?.CorrectionUnitLabel ?? "mm";
            string suffix = hasNonZero ? "" : "  (all zero)";
            plot.XLabel($"X - Axis {_viewModel.XAxis} (mm)");
            plot.YLabel($"Y - Axis {_viewModel.YAxis} (mm)");
            plot.Title($"2.5D Z Flatness   +Z↑(red)  -Z↓(blue)  [{unit}]{suffix}");
            plot.ShowGrid();
        }

        /// <summary>
        /// Snaps a click to the nearest X position and nearest Y position separately, then sets
        /// them as test targets. For xPos {0,10,20} and a click at x=13.9, the distances are 3.9
        /// and 6.1, so X becomes 10. Strict &lt; keeps the lower index on ties.
        /// </summary>
        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel == null) return;
            var (xPos, yPos, _) = _viewModel.GetGridData();
            if (xPos == null || yPos == null) return;

            // The pixel position relative to the chart is converted to data coordinates on the
            // plot's default axes.
            var mousePixel = e.GetPosition(CorrectionChart);
            Coordinates mouseCoords = CorrectionChart.Plot.GetCoordinates(
                (float)mousePixel.X, (float)mousePixel.Y, null, null);

            // 가장 가까운 격자 인덱스 탐색
            int nearX = 0; double minDx = double.MaxValue;
            for (int i = 0; i < xPos.Length; i++)
            {
                double dx = Math.Abs(xPos[i] - mouseCoords.X);
                if (dx < minDx) { minDx = dx; nearX = i; }
            }
            int nearY = 0; double minDy = double.MaxValue;
            for (int i = 0; i < yPos.Length; i++)
            {
                double dy = Math.Abs(yPos[i] - mouseCoords.Y);
                if (dy < minDy) { minDy = dy; nearY = i; }
            }

            _viewModel.TestXTargetPosition = xPos[nearX];
            _viewModel.TestYTargetPosition = yPos[nearY];
        }

        /// <summary>
        /// Raised by the view model; redraws with the one-shot auto-scale.
        /// </summary>
        private void OnAutoScaleRequested()
        {
            _autoScaleOnNextRender = true;
            UpdateChart();
        }

        /// <summary>
        /// Rescales the current plottables only, without rebuilding them from data.
        /// </summary>
        private void OnAutoscaleClick(object sender, RoutedEventArgs e)
        {
            CorrectionChart.Plot.Axes.AutoScale();
            CorrectionChart.Refresh();
        }

        /// <summary>
        /// Accepts values from 5 to 200 inclusive, parsed in the current culture; anything else
        /// restores the box to the current length with no decimals, e.g. "250" becomes "25".
        /// </summary>
        private void OnMaxArrowLengthChanged(object sender, RoutedEventArgs e)
        {
            if (float.TryParse(ArrowSizeBox.Text, out float v) && v >= 5f && v <= 200f)
            {
                _maxArrowLength = v;
                UpdateChart();
            }
            else
            {
                ArrowSizeBox.Text = _maxArrowLength.ToString("F0");
            }
        }

        /// <summary>
        /// The next state comes from the view's own flag; it is also stored in the view model so
        /// Loaded and DataContext changes can reapply it.
        /// </summary>
        private void OnScopeToggleClick(object sender, RoutedEventArgs e)
        {
            bool next = !_scopeVisible;
            if (_viewModel != null) _viewModel.IsScopeVisible = next;
            ApplyScopeState(next);
        }

        /// <summary>
        /// Column 1 of MainContentGrid is the splitter and column 2 is the chart. Widths are saved
        /// only on a visible-to-hidden change and restored only on hidden-to-visible, so repeating
        /// the same state keeps user-dragged widths. MinWidth is zeroed so a width of 0 can take
        /// effect.
        /// </summary>
        private void ApplyScopeState(bool visible)
        {
            bool wasVisible = _scopeVisible;
            _scopeVisible = visible;

            if (visible)
            {
                // 처음 보일 때만 저장된 비율 복원
                if (!wasVisible)
                {
                    MainContentGrid.ColumnDefinitions[1].MinWidth = 0;
                    MainContentGrid.ColumnDefinitions[1].Width = _savedSplitterWidth;
                    MainContentGrid.ColumnDefinitions[2].MinWidth = 200;
                    MainContentGrid.ColumnDefinitions[2].Width = _savedChartWidth;
                }
                ChartPanel.Visibility = Visibility.Visible;
                ChartSplitter.IsHitTestVisible = true;
                ScopeOffButton.Content = "스코프 끄기";
            }
            else
            {
                // 현재 비율 저장 후 숨김
                if (wasVisible)
                {
                    _savedSplitterWidth = MainContentGrid.ColumnDefinitions[1].Width;
                    _savedChartWidth = MainContentGrid.ColumnDefinitions[2].Width;
                }
                MainContentGrid.ColumnDefinitions[1].MinWidth = 0;
                MainContentGrid.ColumnDefinitions[1].Width = new GridLength(0);
                MainContentGrid.ColumnDefinitions[2].MinWidth = 0;
                MainContentGrid.ColumnDefinitions[2].Width = new GridLength(0);
                ChartPanel.Visibility = Visibility.Collapsed;
                ChartSplitter.IsHitTestVisible = false;
                ScopeOffButton.Content = "스코프 켜기";
            }
        }

        // 숫자칸에서 Enter → 다음 숫자칸으로 포커스 이동
        private void OnParameterKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled keeps the TextBox from also processing the Enter key.
            if (e.Key == Key.Return && sender is TextBox textBox)
            {
                textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs after the grid builds columns from the table. Y_Idx becomes a frozen, read-only row
        /// label column. _IsBoundary is hidden but stays in the row data for the style trigger.
        /// Integer-named columns get position headers, numeric editing and boundary styling.
        /// </summary>
        private void OnCorrAutoGeneratedColumns(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            var grid = sender as GridControl;
            if (grid == null) return;
            int xLast = _viewModel.XCount - 1;
            var warnBrush = new System.Windows.Media.SolidColorBrush(GetWarnColor());

            foreach (GridColumn column in grid.Columns)
            {
                if (column.FieldName == "Y_Idx")
                {
                    column.Header = "Y축 / X축";
                    column.Width = new GridColumnWidth(100);
                    column.AllowEditing = DefaultBoolean.False;
                    column.AllowSorting = DefaultBoolean.False;
                    column.Fixed = FixedStyle.Left;
                    column.AllowResizing = DefaultBoolean.False;
                }
                else if (column.FieldName == "_IsBoundary")
                {
                    column.Visible = false;
                }
                else if (int.TryParse(column.FieldName, out int x))
                {
                    column.Header = _viewModel.GetXPositionLabel(x);
                    column.Width = new GridColumnWidth(85);
                    column.AllowSorting = DefaultBoolean.False;
                    column.EditSettings = new TextEditSettings
                    {
                        DisplayFormat   = _viewModel.GridDisplayFormat,
                        MaskType        = MaskType.Numeric,
                        Mask            = _viewModel.GridDisplayFormat,
                        HorizontalContentAlignment = DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Right
                    };
                    column.CellStyle = BuildCorrCellStyle(warnBrush, x == 0 || x == xLast);
                }
            }
        }


        /// <summary>
        /// The dark variant has an alpha of 24 of 255, so it only tints the dark background.
        /// </summary>
        private System.Windows.Media.Color GetWarnColor() => _currentTheme == "Dark"
            ? System.Windows.Media.Color.FromArgb(24, 255, 143, 0)
            : System.Windows.Media.Color.FromRgb(255, 240, 224);

        /// <summary>
        /// The data trigger shades any cell whose row has _IsBoundary true. Boundary columns also
        /// get a plain setter that shades every cell. Together these shade the first and last
        /// columns plus the rows flagged as boundary.
        /// </summary>
        private static System.Windows.Style BuildCorrCellStyle(System.Windows.Media.SolidColorBrush warnBrush, bool isBoundaryCol)
        {
            var style = new System.Windows.Style(typeof(LightweightCellEditor));
            var trigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("RowData.Row[_IsBoundary]"),
                Value   = true
            };
            trigger.Setters.Add(new Setter(LightweightCellEditor.BackgroundProperty, warnBrush));
            style.Triggers.Add(trigger);
            if (isBoundaryCol)
                style.Setters.Add(new Setter(LightweightCellEditor.BackgroundProperty, warnBrush));
            return style;
        }

        /// <summary>
        /// ZCorrTable 재생성 시 PlotN[xPos] 열 헤더 갱신
        /// </summary>
        private void UpdateZCorrGridColumnHeaders()
        {
            // Only headers change here; formats and styles stay as built at column generation.
            if (_viewModel == null || ZCorrGrid == null) return;

            foreach (GridColumn column in ZCorrGrid.Columns)
            {
                // _IsBoundary needs no check because it does not parse as an integer.
                if (column.FieldName == "Y_Idx") continue;

                if (int.TryParse(column.FieldName, out int x))
                {
                    column.Header = _viewModel.GetXPositionLabel(x);
                }
            }
        }

        // Edit Positions 버튼 — Map N 모드일 때만 동작
        private void OnEditPositionsClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Map N mode is the only case in which editing positions is allowed.
            if (_viewModel == null || !_viewModel.IsMapNMode) return;

            // The dialog works on copies, so the view model changes only through
            // ApplyEditedPositions when the dialog is accepted.
            double[] xPos = _viewModel.GetXPositionsClone();
            double[] yPos = _viewModel.GetYPositionsClone();
            if (xPos == null || yPos == null) return;

            var dlg = new ErrorMap2DPosEditDialog(xPos, yPos)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            // Cancel leaves positions, headers and chart untouched.
            if (dlg.ShowDialog() == true)
            {
                _viewModel.ApplyEditedPositions(dlg.ResultXPositions, dlg.ResultYPositions);
                UpdateZCorrGridColumnHeaders();
                _autoScaleOnNextRender = true;
                UpdateChart();
            }
        }
        // Corr Z(Outside) 격자 키보드 핸들러 — Ctrl+C 복사 / Ctrl+V 붙여넣기 / Ctrl+Z 되돌리기
        private void OnCorrGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The equality test needs Control alone, so Ctrl+Shift+Z and similar combinations do
            // not match.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                if (_undoStack.Count > 0)
                {
                    // Writing the old values back raises RowChanged, so the debounced redraw picks
                    // up the auto-scale flag set here.
                    _undoStack.Pop()();
                    _autoScaleOnNextRender = true;
                }
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                CopyGridToClipboard(sender as GridControl);
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V)
            {
                if (_viewModel == null) return;
                var matrix = ParseExcelClipboard();
                if (matrix == null) return;

                var grid = sender as GridControl;
                var view = grid?.View as TableView;
                if (view == null) return;

                view.HideEditor();
                var table = grid.ItemsSource as DataTable;
                if (table == null) return;

                // The pasted block is anchored at the focused row and focused column. It is
                // written down and to the right in ascending X index order. With X columns 0 to 4
                // and focus on "3", a 2x3 block fills columns 3 and 4, and its third column is
                // dropped.
                int startRow = view.FocusedRowHandle;
                string focusedField = grid.CurrentColumn?.FieldName;
                if (string.IsNullOrEmpty(focusedField) || focusedField == "Y_Idx") return;

                var xCols = new List<int>();
                foreach (GridColumn column in grid.Columns)
                    if (int.TryParse(column.FieldName, out int xi)) xCols.Add(xi);
                xCols.Sort();

                if (!int.TryParse(focusedField, out int startX)) return;
                int startColIdx = xCols.IndexOf(startX);
                if (startColIdx < 0) return;

                int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
                var undoActions = new List<Action>();
                for (int r = 0; r < rows; r++)
                {
                    int tableRow = startRow + r;
                    // Rows past the end of the table are dropped rather than added.
                    if (tableRow < 0 || tableRow >= table.Rows.Count) break;
                    for (int c = 0; c < cols; c++)
                    {
                        int xColIdx = startColIdx + c;
                        if (xColIdx >= xCols.Count) break;
                        string colName = xCols[xColIdx].ToString();
                        // The previous value is captured as the raw object, so DBNull is restored
                        // as it was.
                        object prevVal = table.Rows[tableRow][colName];
                        double newVal = matrix[r, c];
                        table.Rows[tableRow][colName] = newVal;
                        // tableRow and colName are declared inside the loops, so each closure
                        // captures its own cell.
                        undoActions.Add(() => { table.Rows[tableRow][colName] = prevVal; });
                    }
                }
                if (undoActions.Count > 0)
                {
                    // The whole paste is pushed as one action, so a single Ctrl+Z reverts every
                    // cell it changed.
                    var snapshot = undoActions.ToList();
                    _undoStack.Push(() => { foreach (var a in snapshot) a(); });
                    _autoScaleOnNextRender = true;
                    UpdateChart();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Copies the selected rows, or the focused row if none are selected, as tab-separated X
        /// columns in ascending index order, one line per row. Doubles use the current culture,
        /// matching ParseExcelClipboard. The trailing line break is trimmed so no empty row is
        /// pasted elsewhere.
        /// </summary>
        private void CopyGridToClipboard(GridControl grid)
        {
            if (grid == null) return;
            var view = grid.View as TableView;
            var table = grid.ItemsSource as DataTable;
            if (view == null || table == null) return;

            // Negative handles are DevExpress's non-data rows, so only data rows are kept, in row
            // order.
            int[] selectedHandles = grid.GetSelectedRowHandles()
                .Where(h => h >= 0).OrderBy(h => h).ToArray();

            if (selectedHandles.Length == 0)
            {
                int focused = view.FocusedRowHandle;
                if (focused < 0) return;
                selectedHandles = new[] { focused };
            }

            // PlotN[xPos] 열만 x 순서로 정렬 (Y_Idx, _IsBoundary 제외)
            var xCols = table.Columns.Cast<DataColumn>()
                .Where(c => int.TryParse(c.ColumnName, out _))
                .OrderBy(c => int.Parse(c.ColumnName))
                .ToList();

            var sb = new StringBuilder();
            foreach (int rowHandle in selectedHandles)
            {
                var row = grid.GetRow(rowHandle) as DataRowView;
                if (row == null) continue;
                bool first = true;
                foreach (var col in xCols)
                {
                    if (!first) sb.Append('\t');
                    first = false;
                    var val = row[col.ColumnName];
                    if (val is double d)
                        sb.Append(d.ToString(CultureInfo.CurrentCulture));
                    else
                        sb.Append(val);
                }
                sb.AppendLine();
            }
            if (sb.Length > 0)
                Clipboard.SetText(sb.ToString().TrimEnd('\r', '\n'));
        }

        /// <summary>
        /// Capturing the mouse means release and capture loss reach this button even if the pointer
        /// leaves it. The axis comes from the Grid column of the button's parent, column minus one.
        /// A Tag of "plus" jogs in the positive direction; anything else jogs negative.
        /// </summary>
        private void OnJogButtonDown(object sender, MouseButtonEventArgs e)
        {
            var btn = sender as FrameworkElement;
            if (btn == null) return;
            btn.CaptureMouse();
            if (_viewModel != null)
            {
                int axisIdx = 0;
                if (btn.Parent is UIElement parent)
                {
                    int col = Grid.GetColumn(parent);
                    axisIdx = col - 1; // 열 1=X축(idx 0), 열 2=Y축(idx 1)
                }
                bool plus = "plus".Equals(btn.Tag?.ToString());
                _viewModel.StartJog(axisIdx, plus);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Releasing capture raises LostMouseCapture, where the jog is actually stopped.
        /// </summary>
        private void OnJogButtonUp(object sender, MouseButtonEventArgs e)
        {
            var btn = sender as FrameworkElement;
            btn?.ReleaseMouseCapture();
        }

        /// <summary>
        /// Uses the same column-minus-one mapping as OnJogButtonDown, so the stop reaches the axis
        /// that was started. It also runs when capture is lost for any other reason.
        /// </summary>
        private void OnJogButtonLostCapture(object sender, MouseEventArgs e)
        {
            var btn = sender as FrameworkElement;
            if (btn != null && _viewModel != null)
            {
                int axisIdx = 0;
                if (btn.Parent is UIElement parent)
                    axisIdx = Grid.GetColumn(parent) - 1;
                _viewModel.StopJog(axisIdx);
            }
        }

        /// <summary>
        /// Blank lines are dropped, and the column count comes from the first line. Cells that are
        /// missing or fail to parse stay 0. For example, "1.5\tabc\n2" gives [[1.5,0],[2,0]].
        /// Returns null when the clipboard text is empty or only blank lines.
        /// </summary>
        private static double[,] ParseExcelClipboard()
        {
            string text = Clipboard.GetText();
            if (string.IsNullOrEmpty(text)) return null;
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                            .Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            if (lines.Length == 0) return null;
            int cols = lines[0].Split('\t').Length;
            var matrix = new double[lines.Length, cols];
            for (int r = 0; r < lines.Length; r++)
            {
                var parts = lines[r].Split('\t');
                for (int c = 0; c < cols; c++)
                {
                    if (c < parts.Length &&
                        double.TryParse(parts[c].Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double v))
                        matrix[r, c] = v;
                }
            }
            return matrix;
        }
    }
}
