/*
 * Draws the X/Y correction tables of an ErrorMap2DViewModel on a ScottPlot chart and manages the
 * two DevExpress correction grids beside it. DataContextChanged and Loaded lead into
 * ResubscribeChart, which hooks the view-model events and the RowChanged events of the current X
 * and Y DataTables. Any row edit restarts a 200 ms debounce timer that ends in UpdateChart.
 * UpdateChart chooses between a tiled overview, colored by each tile's peak correction magnitude,
 * and a detail view of one tile's reference and corrected grid lines, then may add a tracked-point
 * marker. The grids support Ctrl+C copy as TSV, Ctrl+V paste from spreadsheet text and Ctrl+Z undo
 * through a shared stack of restore actions, and that stack is cleared whenever the data context
 * changes.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using ScottPlot;
using ScottPlot.WPF;
using JalviNor.ErrorMap.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace JalviNor.ErrorMap.Views
{
    public partial class ErrorMap2DView : UserControl
    {
        /// <summary>
        /// Current view model. It is null until DataContext is an ErrorMap2DViewModel, and each
        /// handler that uses it checks for null first.
        /// </summary>
        private ErrorMap2DViewModel _viewModel;
        /// <summary>
        /// Set once Loaded fires. Until then DataContextChanged only records the view model, and
        /// the Loaded handler does the subscribing and the scope layout.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Tables whose RowChanged is currently hooked. Keeping them lets the same instances be
        /// unhooked even after the view model has replaced its tables.
        /// </summary>
        private DataTable _subscribedXTable;
        private DataTable _subscribedYTable;
        /// <summary>
        /// Restarted by each row change, so a burst of edits such as a multi-cell paste redraws the
        /// chart once, 200 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _chartDebounce;
        /// <summary>
        /// Mirrors whether the chart column is shown. ApplyScopeState compares against it to decide
        /// whether widths should be saved or restored.
        /// </summary>
        private bool _scopeVisible = false;
        /// <summary>
        /// Widths of grid columns 1 and 2, captured when the chart is hidden and put back when it
        /// is shown again. These initial values apply until the chart has been hidden once.
        /// </summary>
        private GridLength _savedSplitterWidth = new GridLength(5);
        private GridLength _savedChartWidth = new GridLength(2, GridUnitType.Star);

        /// <summary>
        /// Overview shows all tiles; Detail shows only the tile at _selectedTileX/_selectedTileY.
        /// </summary>
        private ViewMode _viewMode = ViewMode.Overview;
        /// <summary>
        /// Number of grid points per tile edge. OnTileSizeChanged only accepts values of 10 or
        /// more.
        /// </summary>
        private int _tileSize = 30;
        private int _selectedTileX;
        private int _selectedTileY;
        /// <summary>
        /// One-shot flag: the next UpdateChart auto-scales the axes and clears it, so ordinary
        /// redraws keep the user's zoom.
        /// </summary>
        private bool _autoScaleOnNextRender;
        /// <summary>
        /// True while Detail mode was entered automatically because the whole grid fits in one
        /// tile. In that state clicks don't drill down, and a later, larger grid returns the view
        /// to Overview.
        /// </summary>
        private bool _autoDetailMode = false;
        private string _currentTheme = "Light";
        /// <summary>
        /// Multiplier on corrections in the detail view and on the tracked point, so small
        /// deformations can be exaggerated. Kept positive by ApplyDeformScale.
        /// </summary>
        private double _deformScale = 1.0;

        /// <summary>
        /// Each entry restores every cell changed by one paste; Ctrl+Z pops and runs the latest
        /// entry.
        /// </summary>
        private readonly Stack<Action> _undoStack = new Stack<Action>();

        private enum ViewMode { Overview, Detail }

        public ErrorMap2DView()
        {
            InitializeComponent();

            _chartDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _chartDebounce.Tick += (s, e) =>
            {
                // The timer stops itself before drawing, so it fires once per burst instead of
                // repeating every 200 ms.
                _chartDebounce.Stop();
                UpdateChart();
            };

            DataContextChanged += OnDataContextChanged;
            // Covers a DataContext that was set before loading: subscribes, applies the scope
            // state stored in the view model and picks up the current theme.
            Loaded += (s, e) =>
            {
                _isLoaded = true;
                ResubscribeChart();
                ApplyScopeState(_viewModel?.IsScopeVisible ?? false);
                _currentTheme = ThemeService.CurrentTheme;
                RefreshChartTheme();
            };
            // IsVisible 기준으로 뷰모델 활성화/비활성화
            IsVisibleChanged += (s, e) => { if (_viewModel != null) _viewModel.IsActive = (bool)e.NewValue; };
        }

        /// <summary>
        /// Entry point for theme switches. It recolors resources and grids, then redraws because
        /// overview labels take their color from _currentTheme at draw time.
        /// </summary>
        public void SetTheme(string themeName)
        {
            _currentTheme = themeName ?? "Light";
            RefreshChartTheme();
            UpdateChart();
        }

        // 테마별 리소스·차트 색상 갱신.
        private void RefreshChartTheme()
        {
            // Any theme name other than "Dark" is treated as light.
            Resources["LabelForeground"] = new SolidColorBrush(_currentTheme == "Dark"
                ? Colors.White : Color.FromRgb(0x44, 0x44, 0x44));
            Resources["WarnBackground"] = new SolidColorBrush(GetWarnColor());
            // Cell styles capture the warning brush when they are built, so they are rebuilt here
            // to pick up the new theme color.
            if (XCorrGrid != null) ApplyGridDisplayFormat(XCorrGrid);
            if (YCorrGrid != null) ApplyGridDisplayFormat(YCorrGrid);

            if (CorrectionChart == null) return;
            var plot = CorrectionChart.Plot;
            if (_currentTheme == "Dark")
            {
                plot.FigureBackground.Color = ScottPlot.Color.FromHex("#181818");
                plot.DataBackground.Color = ScottPlot.Color.FromHex("#1f1f1f");
                plot.Axes.Color(ScottPlot.Color.FromHex("#d7d7d7"));
                plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#404040");
            }
            else
            {
                plot.FigureBackground.Color = ScottPlot.Colors.White;
                plot.DataBackground.Color = ScottPlot.Colors.White;
                plot.Axes.Color(ScottPlot.Colors.Black);
                plot.Grid.MajorLineColor = ScottPlot.Colors.Black.WithAlpha(0.2);
            }
            CorrectionChart.Refresh();
        }

        /// <summary>
        /// The old view model is unhooked before the field is replaced. Undo actions are dropped
        /// because they capture rows of the previous tables.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UnsubscribeChart();
            _viewModel = DataContext as ErrorMap2DViewModel;
            _undoStack.Clear();
            if (_isLoaded)
            {
                ResubscribeChart();
                ApplyScopeState(_viewModel?.IsScopeVisible ?? false);
            }
        }

        /// <summary>
        /// Unsubscribes first, so repeated calls never double the handlers. It then hooks the view
        /// model and its tables and draws with auto-scale.
        /// </summary>
        private void ResubscribeChart()
        {
            UnsubscribeChart();
            if (_viewModel == null) return;

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.AutoScaleRequested += OnAutoScaleRequested;
            _viewModel.DecompTrackingUpdated += OnDecompTrackingUpdated;
            SubscribeToTables();
            _autoScaleOnNextRender = true;
            UpdateChart();
        }

        private void OnDecompTrackingUpdated()
        {
            UpdateChart();
        }

        private void UnsubscribeChart()
        {
            // Stops a pending redraw so it can't run while the view model is being detached.
            _chartDebounce.Stop();
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.AutoScaleRequested -= OnAutoScaleRequested;
                _viewModel.DecompTrackingUpdated -= OnDecompTrackingUpdated;
            }
            UnsubscribeFromTables();
        }

        /// <summary>
        /// Reads the tables fresh from the view model each time, so it must run again whenever
        /// XCorrTable or YCorrTable is replaced.
        /// </summary>
        private void SubscribeToTables()
        {
            UnsubscribeFromTables();
            _subscribedXTable = _viewModel?.XCorrTable;
            _subscribedYTable = _viewModel?.YCorrTable;
            if (_subscribedXTable != null) _subscribedXTable.RowChanged += OnTableRowChanged;
            if (_subscribedYTable != null) _subscribedYTable.RowChanged += OnTableRowChanged;
        }

        private void UnsubscribeFromTables()
        {
            if (_subscribedXTable != null) _subscribedXTable.RowChanged -= OnTableRowChanged;
            if (_subscribedYTable != null) _subscribedYTable.RowChanged -= OnTableRowChanged;
            _subscribedXTable = null;
            _subscribedYTable = null;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A replaced table can mean a new grid size. The handler rehooks the rows, returns to
            // Overview, auto-scales and relabels the column headers from the view model's
            // positions.
            if (e.PropertyName == nameof(ErrorMap2DViewModel.XCorrTable) ||
                e.PropertyName == nameof(ErrorMap2DViewModel.YCorrTable))
            {
                SubscribeToTables();
                ResetToOverview();
                _autoScaleOnNextRender = true;
                UpdateChart();
                UpdateCorrGridColumnHeaders();
            }
            else if (e.PropertyName == nameof(ErrorMap2DViewModel.GridDisplayFormat))
            {
                ApplyGridDisplayFormat(XCorrGrid);
                ApplyGridDisplayFormat(YCorrGrid);
            }
        }

        /// <summary>
        /// Skips the index and boundary-flag columns. For numeric columns it sets the display
        /// format and edit mask to the same string, and rebuilds the cell style so the first and
        /// last X columns keep the warning background.
        /// </summary>
        private void ApplyGridDisplayFormat(GridControl grid)
        {
            if (_viewModel == null) return;

            string fmt = _viewModel.GridDisplayFormat;
            int lastIdx = _viewModel.XCount - 1;
            var warnBrush = new SolidColorBrush(GetWarnColor());
            foreach (GridColumn col in grid.Columns)
            {
                if (col.FieldName == "Y_Idx" || col.FieldName == "_IsBoundary") continue;

                if (col.EditSettings is TextEditSettings settings)
                {
                    settings.DisplayFormat = fmt;
                    settings.Mask = fmt;
                }

                // Only columns named by an integer are data columns; with XCount 11, for example,
                // columns "0" and "10" are marked as boundary columns.
                if (int.TryParse(col.FieldName, out int x))
                    col.CellStyle = BuildCorrCellStyle(warnBrush, x == 0 || x == lastIdx);
            }
            grid.RefreshData();
        }

        /// <summary>
        /// Stop followed by Start resets the interval, so the chart redraws only after 200 ms with
        /// no further row changes.
        /// </summary>
        private void OnTableRowChanged(object sender, DataRowChangeEventArgs e)
        {
            _chartDebounce.Stop();
            _chartDebounce.Start();
        }

        /// <summary>
        /// Redraws from scratch: clears the plot, fetches positions and corrections from the view
        /// model, picks the render mode, adds the tracking marker and refreshes.
        /// </summary>
        private void UpdateChart()
        {
            if (_viewModel == null || CorrectionChart == null) return;

            var plot = CorrectionChart.Plot;
            plot.Clear();

            var (xPos, yPos, xCorr, yCorr) = _viewModel.GetGridData();
            // If data is missing, or either axis has fewer than two points, the chart is left
            // empty instead of drawing degenerate tiles or lines.
            if (xPos == null || yPos == null || xCorr == null || yCorr == null)
            {
                CorrectionChart.Refresh();
                return;
            }

            int xCount = xPos.Length;
            int yCount = yPos.Length;
            if (xCount < 2 || yCount < 2)
            {
                CorrectionChart.Refresh();
                return;
            }

            // When both axes fit in one tile (for example 21×15 points with tile size 30) only
            // tile [0,0] exists. Detail is then shown directly and the back button is hidden.
            bool needsAutoDetail = xCount <= _tileSize && yCount <= _tileSize;
            if (needsAutoDetail)
            {
                _autoDetailMode = true;
                _viewMode = ViewMode.Detail;
                _selectedTileX = 0;
                _selectedTileY = 0;
                if (BackButton != null) BackButton.Visibility = Visibility.Collapsed;
            }
            else if (_autoDetailMode)
            {
                // The grid used to fit in one tile but no longer does, so the view leaves the
                // automatic detail state.
                _autoDetailMode = false;
                ResetToOverview();
            }

            if (_viewMode == ViewMode.Overview)
                RenderOverview(plot, xPos, yPos, xCorr, yCorr);
            else
                RenderDetail(plot, xPos, yPos, xCorr, yCorr);

            // 추종 위치 표시(빨간 점) — 목표 + 값 × 표시 스케일
            if (_viewModel.IsDecompTracking &&
                _viewModel.TryGetCurrentDecompTracking(out double rposX, out double rposY,
                                                        out double decompX, out double decompY))
            {
                // The marker sits at the target offset by value × _deformScale; for example,
                // target 100, value 0.02 and scale 50 give x = 101.
                double px = rposX + decompX * _deformScale;
                double py = rposY + decompY * _deformScale;
                var decompPoint = plot.Add.Scatter(new[] { px }, new[] { py });
                decompPoint.Color = new ScottPlot.Color(220, 50, 50);
                decompPoint.LineWidth = 0;
                decompPoint.MarkerSize = 8;
                decompPoint.MarkerShape = MarkerShape.FilledCircle;
            }

            // Auto-scaling runs after every plottable has been added, so the limits cover the
            // whole drawing.
            if (_autoScaleOnNextRender)
            {
                _autoScaleOnNextRender = false;
                plot.Axes.AutoScale();
            }

            CorrectionChart.Refresh();
        }

        /// <summary>
        /// Splits the grid into _tileSize × _tileSize blocks. Each rectangle is colored by its
        /// largest vector magnitude relative to the largest over all tiles, and labelled with its
        /// tile index and that magnitude.
        /// </summary>
        private void RenderOverview(ScottPlot.Plot plot, double[] xPos, double[] yPos,
                                     double[,] xCorr, double[,] yCorr)
        {
            int xCount = xPos.Length;
            int yCount = yPos.Length;
            // Ceiling keeps a partial last tile; for example, 95 X points with tile size 30 give 4
            // tiles, the last covering indices 90..94.
            int tilesX = (int)Math.Ceiling((double)xCount / _tileSize);
            int tilesY = (int)Math.Ceiling((double)yCount / _tileSize);

            var tileErrorMag = new double[tilesY, tilesX];
            // Starts at double.Epsilon, not 0, so an all-zero map normalizes to 0 instead of NaN.
            double maxError = double.Epsilon;

            for (int ty = 0; ty < tilesY; ty++)
            {
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int xStart = tx * _tileSize;
                    int xEnd = Math.Min(xStart + _tileSize - 1, xCount - 1);
                    int yStart = ty * _tileSize;
                    int yEnd = Math.Min(yStart + _tileSize - 1, yCount - 1);

                    double tileMaxMag = 0;
                    for (int y = yStart; y <= yEnd; y++)
                    {
                        for (int x = xStart; x <= xEnd; x++)
                        {
                            // Magnitude of the combined X/Y correction; for example, (0.03, 0.04)
                            // gives 0.05.
                            double mag = Math.Sqrt(xCorr[y, x] * xCorr[y, x] + yCorr[y, x] * yCorr[y, x]);
                            if (mag > tileMaxMag) tileMaxMag = mag;
                        }
                    }
                    tileErrorMag[ty, tx] = tileMaxMag;
                    if (tileMaxMag > maxError) maxError = tileMaxMag;
                }
            }

            string unitLabel = _viewModel?.CorrectionUnitLabel ?? "mm";

            for (int ty = 0; ty < tilesY; ty++)
            {
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int xStart = tx * _tileSize;
                    int xEnd = Math.Min(xStart + _tileSize - 1, xCount - 1);
                    int yStart = ty * _tileSize;
                    int yEnd = Math.Min(yStart + _tileSize - 1, yCount - 1);

                    // A rectangle spans the first to the last grid position inside its tile.
                    // Adjacent tiles therefore leave one grid step between them.
                    double xLeft = xPos[xStart];
                    double xRight = xPos[xEnd];
                    double yBottom = yPos[yStart];
                    double yTop = yPos[yEnd];

                    // normalized lies in 0..1; the peak tile gets 1 and the top of the color ramp.
                    double normalized = tileErrorMag[ty, tx] / maxError;
                    var color = HeatmapColor(normalized);

                    var rect = plot.Add.Rectangle(xLeft, xRight, yBottom, yTop);
                    rect.FillColor = color.WithAlpha(0.5);
                    rect.LineColor = color;
                    rect.LineWidth = 1.5f;

                    double xMid = (xLeft + xRight) / 2;
                    double yMid = (yBottom + yTop) / 2;
                    // First line is the tile index such as "[1,0]"; the second is the peak
                    // magnitude to three decimals with the view model's unit label.
                    string label = $"[{tx},{ty}]\n{tileErrorMag[ty, tx]:F3} {unitLabel}";
                    var text = plot.Add.Text(label, xMid, yMid);
                    text.LabelFontSize = 9;
                    text.LabelAlignment = Alignment.MiddleCenter;
                    text.LabelFontColor = _currentTheme == "Dark"
                        ? ScottPlot.Color.FromHex("#d7d7d7") : ScottPlot.Colors.Black;
                }
            }

            plot.XLabel($"X - Axis {_viewModel.XAxis} (mm)");
            plot.YLabel($"Y - Axis {_viewModel.YAxis} (mm)");
            plot.Title($"2D Error Map — Overview ({tilesX}×{tilesY} tiles, Click to view details)");
        }

        /// <summary>
        /// Draws only the selected tile: an optional orange reference grid at the nominal positions
        /// and a blue grid displaced by the corrections. Both are drawn as row polylines with
        /// markers plus column polylines without markers.
        /// </summary>
        private void RenderDetail(ScottPlot.Plot plot, double[] xPos, double[] yPos,
                                   double[,] xCorr, double[,] yCorr)
        {
            int xCount = xPos.Length;
            int yCount = yPos.Length;
            int maxTileX = (int)Math.Ceiling((double)xCount / _tileSize);
            int maxTileY = (int)Math.Ceiling((double)yCount / _tileSize);

            // Clamps the selection because the tile size or the data may have changed since the
            // tile was chosen; for example, tile 3 with only 2 tiles left becomes tile 1.
            _selectedTileX = Math.Max(0, Math.Min(maxTileX - 1, _selectedTileX));
            _selectedTileY = Math.Max(0, Math.Min(maxTileY - 1, _selectedTileY));

            int xStart = _selectedTileX * _tileSize;
            int xEnd = Math.Min(xStart + _tileSize - 1, xCount - 1);
            int yStart = _selectedTileY * _tileSize;
            int yEnd = Math.Min(yStart + _tileSize - 1, yCount - 1);

            int xIdxCount = xEnd - xStart + 1;
            int yIdxCount = yEnd - yStart + 1;

            // 기준(설계) 격자 표시 — 주황색
            if (ShowRefGridCheckBox is { IsChecked: true })
            {
                // Row lines carry markers at each point; the column lines below use MarkerSize 0,
                // so each point is marked once.
                var refColor = ScottPlot.Color.FromHex("#FF8F00");
                for (int y = yStart; y <= yEnd; y++)
                {
                    var xs = new double[xIdxCount];
                    var ys = new double[xIdxCount];
                    for (int x = xStart; x <= xEnd; x++)
                    {
                        xs[x - xStart] = xPos[x];
                        ys[x - xStart] = yPos[y];
                    }
                    var sc = plot.Add.Scatter(xs, ys);
                    sc.Color = refColor;
                    sc.LineWidth = 1;
                    sc.MarkerSize = 4;
                }
                for (int x = xStart; x <= xEnd; x++)
                {
                    var xs = new double[yIdxCount];
                    var ys = new double[yIdxCount];
                    for (int y = yStart; y <= yEnd; y++)
                    {
                        xs[y - yStart] = xPos[x];
                        ys[y - yStart] = yPos[y];
                    }
                    var sc = plot.Add.Scatter(xs, ys);
                    sc.Color = refColor;
                    sc.LineWidth = 1;
                    sc.MarkerSize = 0;
                }
            }

            // 선택 단위 환산 계수
            double convFactor = _viewModel?.CorrectionUnitIndex == 1 ? 1e-3 : 1.0;
            // 표시 위치 = 목표 + 보정값 × convFactor × 스케일. 스케일 1 = 실제 보정,
            // > 1 과장 표시 / < 1 축소 표시
            double scaleMul = convFactor * _deformScale;
            // Unit label comes from the view model and falls back to "mm" only when there is no
            // view model.
            string unitLabel = _viewModel?.CorrectionUnitLabel ?? "mm";

            // 보정 위치 격자(파란색)
            var corrColor = new ScottPlot.Color(66, 165, 245);
            // Each correction is scaled and added to its nominal position. With unit index 1, a
            // correction of 20 becomes 0.02 before the deform scale; with scale 50 that point at x
            // = 100 is drawn at 101.
            for (int y = yStart; y <= yEnd; y++)
            {
                var xs = new double[xIdxCount];
                var ys = new double[xIdxCount];
                for (int x = xStart; x <= xEnd; x++)
                {
                    xs[x - xStart] = xPos[x] + xCorr[y, x] * scaleMul;
                    ys[x - xStart] = yPos[y] + yCorr[y, x] * scaleMul;
                }
                var sc = plot.Add.Scatter(xs, ys);
                sc.Color = corrColor;
                sc.LineWidth = 1.5f;
                sc.MarkerSize = 6;
            }

            // Joins the same displaced points along each X index to close the mesh.
            for (int x = xStart; x <= xEnd; x++)
            {
                var xs = new double[yIdxCount];
                var ys = new double[yIdxCount];
                for (int y = yStart; y <= yEnd; y++)
                {
                    xs[y - yStart] = xPos[x] + xCorr[y, x] * scaleMul;
                    ys[y - yStart] = yPos[y] + yCorr[y, x] * scaleMul;
                }
                var sc = plot.Add.Scatter(xs, ys);
                sc.Color = corrColor;
                sc.LineWidth = 1.5f;
                sc.MarkerSize = 0;
            }

            // The scale suffix appears in the title only when the scale differs from 1.
            string scaleInfo = _deformScale == 1.0 ? "" : $"  Scale x{_deformScale:G4}";
            plot.XLabel($"X - Axis {_viewModel.XAxis} (mm)");
            plot.YLabel($"Y - Axis {_viewModel.YAxis} (mm)");
            plot.Title($"Tile [{_selectedTileX},{_selectedTileY}]  " +
                       $"X: {xPos[xStart]:F1}~{xPos[xEnd]:F1} mm  /  " +
                       $"Y: {yPos[yStart]:F1}~{yPos[yEnd]:F1} mm  " +
                       $"[{unitLabel}{scaleInfo}]");
        }

        /// <summary>
        /// Each click sets the view model's test target to the nearest grid X and Y positions,
        /// chosen independently per axis. In a manually chosen Overview it also drills into the
        /// tile that contains the click.
        /// </summary>
        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel == null) return;
            var (xPos, yPos, _, _) = _viewModel.GetGridData();
            if (xPos == null || yPos == null) return;

            // Converts the mouse position in control pixels into plot coordinates.
            var coord = CorrectionChart.Plot.GetCoordinates((float)e.GetPosition(CorrectionChart).X, (float)e.GetPosition(CorrectionChart).Y);

            int closestX = 0;
            double minDistX = double.MaxValue;
            for (int i = 0; i < xPos.Length; i++)
            {
                double d = Math.Abs(xPos[i] - coord.X);
                if (d < minDistX) { minDistX = d; closestX = i; }
            }

            int closestY = 0;
            double minDistY = double.MaxValue;
            for (int i = 0; i < yPos.Length; i++)
            {
                double d = Math.Abs(yPos[i] - coord.Y);
                if (d < minDistY) { minDistY = d; closestY = i; }
            }

            _viewModel.TestXTargetPosition = xPos[closestX];
            _viewModel.TestYTargetPosition = yPos[closestY];

            // Detail views, including the automatic one, only update the target.
            if (_viewMode != ViewMode.Overview || _autoDetailMode) return;

            int xCount = xPos.Length;
            int yCount = yPos.Length;
            int tilesX = (int)Math.Ceiling((double)xCount / _tileSize);
            int tilesY = (int)Math.Ceiling((double)yCount / _tileSize);

            for (int ty = 0; ty < tilesY; ty++)
            {
                for (int tx = 0; tx < tilesX; tx++)
                {
                    int xStart = tx * _tileSize;
                    int xEnd = Math.Min(xStart + _tileSize - 1, xCount - 1);
                    int yStart = ty * _tileSize;
                    int yEnd = Math.Min(yStart + _tileSize - 1, yCount - 1);

                    // The hit test uses the tile's first and last positions, so a click in the
                    // step between neighbouring tiles selects no tile.
                    if (coord.X >= xPos[xStart] && coord.X <= xPos[xEnd] &&
                        coord.Y >= yPos[yStart] && coord.Y <= yPos[yEnd])
                    {
                        _selectedTileX = tx;
                        _selectedTileY = ty;
                        _viewMode = ViewMode.Detail;
                        BackButton.Visibility = Visibility.Visible;
                        _autoScaleOnNextRender = true;
                        UpdateChart();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns to all tiles and re-fits the axes, since the detail zoom would crop the
        /// overview.
        /// </summary>
        private void OnBackToOverview(object sender, RoutedEventArgs e)
        {
            ResetToOverview();
            _autoScaleOnNextRender = true;
            UpdateChart();
        }

        /// <summary>
        /// A non-number or a value below 10 restores the box to the current size. An accepted size
        /// drops automatic detail and restarts in Overview, because old tile indices no longer
        /// match.
        /// </summary>
        private void OnTileSizeChanged(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(TileSizeBox.Text, out int val) && val >= 10)
            {
                _tileSize = val;
                _autoDetailMode = false;
                ResetToOverview();
                _autoScaleOnNextRender = true;
                UpdateChart();
            }
            else
            {
                TileSizeBox.Text = _tileSize.ToString();
            }
        }

        // 변형 표시 스케일: 기본 1, LostFocus·적용 버튼·Enter로 적용(값이 클수록 과장 표시)
        private void ApplyDeformScale()
        {
            // InvariantCulture로 파싱, 잘못된 값이면 현재 값으로 되돌림
            if (double.TryParse(DeformScaleBox.Text, NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double scale)
                && scale > 0)
                _deformScale = scale;
            else
                DeformScaleBox.Text = _deformScale.ToString("G4", CultureInfo.InvariantCulture);

            // Redraws only in Detail mode; in Overview the new scale takes effect on the next
            // redraw.
            if (_viewMode == ViewMode.Detail) UpdateChart();
        }

        private void OnDeformScaleLostFocus(object sender, RoutedEventArgs e) => ApplyDeformScale();

        private void OnDeformScaleSetClick(object sender, RoutedEventArgs e) => ApplyDeformScale();

        private void OnDeformScaleKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the value and is marked handled, so the key goes no further.
            if (e.Key == Key.Enter) { ApplyDeformScale(); e.Handled = true; }
        }

        /// <summary>
        /// Only the mode and the back button change. The selected tile is kept and is re-clamped
        /// the next time detail is drawn.
        /// </summary>
        private void ResetToOverview()
        {
            _viewMode = ViewMode.Overview;
            if (BackButton != null) BackButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Maps 0..1 onto a five-stop ramp running blue (0,50,220), cyan, green, orange (255,200,0)
        /// and red (220,0,0), interpolating linearly within one of four segments.
        /// </summary>
        private static ScottPlot.Color HeatmapColor(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            double[] r = { 0, 0, 0, 255, 220 };
            double[] g = { 50, 200, 200, 200, 0 };
            double[] b = { 220, 220, 0, 0, 0 };
            double pos = t * 4.0;
            // idx is capped at 3, so t = 1 uses the last segment with frac 1 instead of reading
            // past the arrays. For example, t = 0.6 gives pos 2.4, idx 2, frac 0.4 and the color
            // (102, 200, 0).
            int idx = Math.Max(0, Math.Min(3, (int)pos));
            double frac = pos - idx;
            return new ScottPlot.Color((byte)(r[idx] + frac * (r[idx + 1] - r[idx])),
                                        (byte)(g[idx] + frac * (g[idx + 1] - g[idx])),
                                        (byte)(b[idx] + frac * (b[idx + 1] - b[idx])));
        }

        /// <summary>
        /// Raised by the view model; forces a redraw that fits the axes.
        /// </summary>
        private void OnAutoScaleRequested()
        {
            _autoScaleOnNextRender = true;
            UpdateChart();
        }

        /// <summary>
        /// Stores the toggled state in the view model, so a rebind or reload restores it, then
        /// applies the layout.
        /// </summary>
        private void OnScopeToggleClick(object sender, RoutedEventArgs e)
        {
            bool newVisible = !_scopeVisible;
            if (_viewModel != null) _viewModel.IsScopeVisible = newVisible;
            ApplyScopeState(newVisible);
        }

        /// <summary>
        /// Hiding saves the current widths of column 1 (splitter) and column 2 (chart) before
        /// zeroing them. Showing restores them only if the chart was hidden, so repeated calls with
        /// the same value leave user-dragged widths alone.
        /// </summary>
        private void ApplyScopeState(bool visible)
        {
            bool wasVisible = _scopeVisible;
            _scopeVisible = visible;

            if (visible)
            {
                if (!wasVisible)
                {
                    MainContentGrid.ColumnDefinitions[1].MinWidth = 0;
                    MainContentGrid.ColumnDefinitions[1].Width = _savedSplitterWidth;
                    // MinWidth 200 is set only while the chart is visible; a nonzero minimum would
                    // stop the collapsed column from reaching 0.
                    MainContentGrid.ColumnDefinitions[2].MinWidth = 200;
                    MainContentGrid.ColumnDefinitions[2].Width = _savedChartWidth;
                }
                ChartPanel.Visibility = Visibility.Visible;
                ChartSplitter.IsHitTestVisible = true;
                ScopeOffButton.Content = "스코프 끄기";
            }
            else
            {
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

        /// <summary>Control+C — 선택된 행을 클립보드에 TSV로 복사(Excel 붙여넣기용, 헤더 제외)</summary>
        private void CopyGridToClipboard(GridControl grid)
        {
            if (grid == null) return;
            var tableView = grid.View as TableView;
            if (tableView == null) return;

            var table = grid.ItemsSource as DataTable;
            if (table == null) return;

            // 선택 행 — 선택이 없으면 현재 행 1개. 데이터 열만(Y_Idx·경계열 제외)
            var rowHandles = grid.GetSelectedRowHandles()
                .Where(h => h >= 0).OrderBy(h => h).ToArray();
            // Negative handles were dropped above. With no selection the focused row is copied,
            // and nothing is copied if that handle is negative too.
            if (rowHandles.Length == 0)
            {
                int focused = tableView.FocusedRowHandle;
                if (focused < 0) return;
                rowHandles = new[] { focused };
            }

            // Data columns are the integer-named ones, ordered by that integer, so output follows
            // X index rather than the table's column order.
            var dataColumns = table.Columns.Cast<DataColumn>()
                .Where(c => int.TryParse(c.ColumnName, out int _))
                .OrderBy(c => int.Parse(c.ColumnName))
                .ToList();

            var sb = new StringBuilder();
            foreach (int handle in rowHandles)
            {
                if (!(grid.GetRow(handle) is DataRowView row)) continue;

                bool first = true;
                foreach (DataColumn col in dataColumns)
                {
                    if (!first) sb.Append('\t');
                    first = false;

                    // Doubles use the current culture; any other value is appended in its default
                    // string form.
                    var val = row[col.ColumnName];
                    // double 값은 현재 문화권 형식으로 복사
                    if (val is double dVal) sb.Append(dVal.ToString(CultureInfo.CurrentCulture));
                    else sb.Append(val);
                }
                sb.AppendLine();
            }
            // The final line break is trimmed, so a paste elsewhere doesn't gain an empty row.
            if (sb.Length > 0)
                Clipboard.SetText(sb.ToString().TrimEnd('\r', '\n'));
        }

        private void OnAutoscaleClick(object sender, RoutedEventArgs e)
        {
            // Fits the axes at once, without touching _autoScaleOnNextRender.
            CorrectionChart.Plot.Axes.AutoScale();
            CorrectionChart.Refresh();
        }

        private void OnShowRefGridChanged(object sender, RoutedEventArgs e) => UpdateChart();

        /// <summary>
        /// Turning tracking off asks the view model to clear it; turning it on redraws now. Later
        /// updates arrive through DecompTrackingUpdated.
        /// </summary>
        private void OnDecompTrackingChanged(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            bool on = DecompTrackingCheckBox.IsChecked == true;
            _viewModel.IsDecompTracking = on;
            if (!on) _viewModel.ClearDecompTracking();
            else UpdateChart();
        }

        private void OnParameterKeyDown(object sender, KeyEventArgs e)
        {
            // Return in a parameter box moves focus to the next control, and the key is marked
            // handled.
            if (e.Key == Key.Return && sender is TextBox tb)
            {
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        private void OnCorrAutoGeneratedColumns(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;

            var grid = sender as GridControl;
            if (grid == null) return;

            int lastIdx = _viewModel.XCount - 1;
            var warnBrush = new SolidColorBrush(GetWarnColor());
            foreach (GridColumn col in grid.Columns)
            {
                if (col.FieldName == "Y_Idx")
                {
                    col.Header = "Y축 / X축";
                    col.Width = new GridColumnWidth(100);
                    col.AllowEditing = DevExpress.Utils.DefaultBoolean.False;
                    col.AllowSorting = DevExpress.Utils.DefaultBoolean.False;
                    col.Fixed = FixedStyle.Left;
                    col.AllowResizing = DevExpress.Utils.DefaultBoolean.False;
                    continue;
                }

                if (col.FieldName == "_IsBoundary")
                {
                    col.Visible = false;
                    continue;
                }

                if (int.TryParse(col.FieldName, out int xIdx))
                {
                    col.Header = _viewModel.GetXPositionLabel(xIdx);
                    col.Width = new GridColumnWidth(85);
                    col.AllowSorting = DevExpress.Utils.DefaultBoolean.False;

                    col.EditSettings = new TextEditSettings
                    {
                        DisplayFormat = _viewModel.GridDisplayFormat,
                        MaskType = DevExpress.Xpf.Editors.MaskType.Numeric,
                        Mask = _viewModel.GridDisplayFormat,
                        HorizontalContentAlignment = EditSettingsHorizontalAlignment.Center,
                    };
                    // 첫·마지막 열은 항상 경고 배경
                    col.CellStyle = BuildCorrCellStyle(warnBrush, xIdx == 0 || xIdx == lastIdx);
                }
            }
        }

        /// <summary>
        /// Dark theme uses a translucent orange; light theme uses an opaque pale tint.
        /// </summary>
        private Color GetWarnColor() =>
            _currentTheme == "Dark"
                ? Color.FromArgb(24, 255, 143, 0)   // 어두운 배경에서는 알파 낮춤
                : Color.FromRgb(255, 240, 224);

        /// <summary>
        /// Rows flagged _IsBoundary get the warning brush through a data trigger. Boundary columns
        /// get it for every row through a plain setter.
        /// </summary>
        private static Style BuildCorrCellStyle(SolidColorBrush warnBrush, bool isBoundaryCol)
        {
            // 경계 행·열 값은 항상 경고 배경
            var style = new Style(typeof(LightweightCellEditor));
            var trigger = new DataTrigger
            {
                Binding = new Binding("RowData.Row[_IsBoundary]"),
                Value = true
            };
            trigger.Setters.Add(new Setter(LightweightCellEditor.BackgroundProperty, warnBrush));
            style.Triggers.Add(trigger);

            if (isBoundaryCol)
                style.Setters.Add(new Setter(LightweightCellEditor.BackgroundProperty, warnBrush));

            return style;
        }

        // ===== 측정 위치 조정 대화상자 =====

        private void OnEditPositionsClick(object sender, RoutedEventArgs e)
        {
            // Editing is offered only in MapN mode and works on copies, so cancelling the dialog
            // leaves the view model untouched.
            if (_viewModel == null || !_viewModel.IsMapNMode) return;

            double[] xClone = _viewModel.GetXPositionsClone();
            double[] yClone = _viewModel.GetYPositionsClone();
            if (xClone == null || yClone == null) return;

            var dlg = new ErrorMap2DPosEditDialog(xClone, yClone)
            {
                Owner = Window.GetWindow(this)
            };

            if (dlg.ShowDialog() == true)
            {
                // After applying the edits, headers are relabelled because they show positions,
                // and the chart is fitted to the new extents.
                _viewModel.ApplyEditedPositions(dlg.ResultXPositions, dlg.ResultYPositions);
                UpdateCorrGridColumnHeaders();
                _autoScaleOnNextRender = true;
                UpdateChart();
            }
        }

        private void UpdateCorrGridColumnHeaders()
        {
            if (_viewModel == null) return;
            UpdateCorrGridHeaders(XCorrGrid);
            UpdateCorrGridHeaders(YCorrGrid);
        }

        /// <summary>
        /// Only integer-named columns are relabelled; every other column keeps its header.
        /// </summary>
        private void UpdateCorrGridHeaders(GridControl grid)
        {
            if (grid == null) return;
            foreach (GridColumn col in grid.Columns)
            {
                if (col.FieldName == "Y_Idx") continue;
                if (int.TryParse(col.FieldName, out int xIdx))
                    col.Header = _viewModel.GetXPositionLabel(xIdx);
            }
        }

        // ===== Ctrl+Z 취소 / Ctrl+V Excel 붙여넣기 =====

        private void OnCorrGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must be exactly Control. Undo writes the old cell values back, which fires
            // RowChanged and so a debounced redraw; the flag makes that redraw auto-scale.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                if (_undoStack.Count > 0)
                {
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
                // These early returns leave Handled unset, so the grid still sees Ctrl+V when
                // nothing can be pasted.
                if (_viewModel == null) return;
                var paste = ParseExcelClipboard();
                if (paste == null) return;

                var grid = sender as GridControl;
                var tableView = grid?.View as TableView;
                if (tableView == null) return;

                // Closes any open cell editor before cells are written directly to the table.
                tableView.HideEditor();

                var table = grid.ItemsSource as DataTable;
                if (table == null) return;

                // The focused row handle serves as the index of the first target row in
                // table.Rows.
                int startHandle = tableView.FocusedRowHandle;
                string startFieldName = grid.CurrentColumn?.FieldName;
                if (string.IsNullOrEmpty(startFieldName) || startFieldName == "Y_Idx") return;

                // 정렬된 열 순서 구성
                var orderedCols = new List<int>();
                // Paste columns map onto X indices in ascending order from the current column; for
                // example, starting at column 5 a three-column block fills 5, 6 and 7.
                foreach (GridColumn col in grid.Columns)
                {
                    if (int.TryParse(col.FieldName, out int xi)) orderedCols.Add(xi);
                }
                orderedCols.Sort();

                if (!int.TryParse(startFieldName, out int startColXi)) return;
                // The start column must be a data column in the ordered list; otherwise the paste
                // is ignored.
                int startColDisplayIdx = orderedCols.IndexOf(startColXi);
                if (startColDisplayIdx < 0) return;

                int pasteRows = paste.GetLength(0);
                int pasteCols = paste.GetLength(1);

                var undoActions = new List<Action>();

                for (int r = 0; r < pasteRows; r++)
                {
                    int handle = startHandle + r;
                    // Rows past the end of the table are dropped, as are columns past the last X
                    // index.
                    if (handle < 0 || handle >= table.Rows.Count) break;

                    for (int c = 0; c < pasteCols; c++)
                    {
                        int dispIdx = startColDisplayIdx + c;
                        if (dispIdx >= orderedCols.Count) break;
                        // Cells that didn't parse as numbers leave the target unchanged and record
                        // no undo.
                        if (!paste[r, c].HasValue) continue;

                        double newVal = paste[r, c].Value;
                        string colName = orderedCols[dispIdx].ToString();

                        var row = table.Rows[handle];
                        object oldVal = row[colName];
                        // Each closure captures its own row, column and old value, so the whole
                        // paste can be reverted in one step.
                        undoActions.Add(() => row[colName] = oldVal);
                        row[colName] = newVal;
                    }
                }

                if (undoActions.Count > 0)
                {
                    // One undo entry per paste, and only when something changed; Ctrl+Z then runs
                    // the restores in write order.
                    _undoStack.Push(() => { foreach (var fn in undoActions) fn(); });
                    _autoScaleOnNextRender = true;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Parses clipboard text as tab-separated lines into a rectangular array as wide as the
        /// widest line; short lines and non-numeric cells stay null. Returns null when the
        /// clipboard can't be read or is empty.
        /// </summary>
        private static double?[,] ParseExcelClipboard()
        {
            string raw;
            try { raw = Clipboard.GetText(); } catch { return null; }
            if (string.IsNullOrEmpty(raw)) return null;

            // Trailing line breaks are removed first, so text ending in a newline yields no empty
            // last row. CRLF, LF and CR all split lines.
            string[] lines = raw.TrimEnd('\r', '\n').Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            if (lines.Length == 0) return null;

            var rows = new List<double?[]>();
            int cols = 0;
            foreach (string line in lines)
            {
                string[] cells = line.Split('\t');
                var row = new double?[cells.Length];
                for (int i = 0; i < cells.Length; i++)
                {
                    string c = cells[i].Trim();
                    // Invariant culture is tried first, so "1.5" parses as 1.5 everywhere. "1,5"
                    // fails there under Float and then parses through a culture whose decimal
                    // separator is a comma.
                    if (double.TryParse(c, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ||
                        double.TryParse(c, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                        row[i] = d;
                    // 숫자 파싱 실패 셀은 null로 유지
                }
                rows.Add(row);
                if (cells.Length > cols) cols = cells.Length;
            }

            // Cells beyond a row's own length keep their default null.
            var result = new double?[rows.Count, cols];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    result[r, c] = rows[r][c];

            return result;
        }

        /// <summary>
        /// Captures the mouse so the release is seen even outside the button. The axis is Y when
        /// the button's parent sits in grid column 2, and the direction is plus when its Tag is
        /// "plus".
        /// </summary>
        private void OnJogButtonDown(object sender, MouseButtonEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            fe.CaptureMouse();
            if (_viewModel != null)
            {
                bool isYAxis = fe.Parent is UIElement el && Grid.GetColumn(el) == 2;
                bool isPlusButton = "plus".Equals(fe.Tag?.ToString());
                _viewModel.StartJog(isYAxis, isPlusButton);
            }
            e.Handled = true;
        }

        private void OnJogButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement)?.ReleaseMouseCapture();
        }

        /// <summary>
        /// Stopping on lost capture, not on mouse-up, also stops the jog when capture ends for any
        /// other reason.
        /// </summary>
        private void OnJogButtonLostCapture(object sender, MouseEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe != null && _viewModel != null)
            {
                bool isYAxis = fe.Parent is UIElement el && Grid.GetColumn(el) == 2;
                _viewModel.StopJog(isYAxis);
            }
        }
    }
}
