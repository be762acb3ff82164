/*
 * Code-behind for a 1D correction map view. It mirrors a view model's list of correction points
 * into a DevExpress grid and a ScottPlot scatter chart, and passes chart clicks, jog buttons,
 * tracking checkboxes and the scope toggle back to the view model. Chart updates depend on
 * handlers that ResubscribeChart attaches and UnsubscribeChart removes. These are redone on every
 * DataContext change, but only once Loaded has fired. Every point edit, collection change or
 * tracking update ends in UpdateChart, which rebuilds the whole plot. The grid's key handler adds
 * Ctrl+C copy, Ctrl+V paste from tab-separated text, and Ctrl+Z undo of whole pastes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using ScottPlot;
using JalviNor.ErrorMap.Models;
using JalviNor.ErrorMap.ViewModels;

namespace JalviNor.ErrorMap.Views
{
    /// <summary>
    /// Interaction logic for ErrorMap1DView.xaml.
    /// </summary>
    public partial class ErrorMap1DView
    {
        /// <summary>
        /// The view model found in DataContext, or null when DataContext is anything else; handlers
        /// check it before use.
        /// </summary>
        private ErrorMap1DViewModel? _viewModel;
        /// <summary>
        /// Set when Loaded fires. Before that, OnDataContextChanged leaves chart subscription to
        /// the Loaded handler.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Points whose PropertyChanged is hooked, kept so UnsubscribeChart can detach them after
        /// the view model changes or the point leaves the collection.
        /// </summary>
        private readonly List<CorrectionPoint1D> _subscribedPoints = new List<CorrectionPoint1D>();
        /// <summary>
        /// Only "Dark" is handled specially; any other value gives the light colours.
        /// </summary>
        private string _currentTheme = "Light";
        /// <summary>
        /// Tells ApplyScopeState whether the chart column is currently open, so it knows when to
        /// save or restore widths.
        /// </summary>
        private bool _scopeVisible = false;
        /// <summary>
        /// Splitter and chart column widths restored on reopening; overwritten with the user's
        /// current widths each time the scope closes.
        /// </summary>
        private GridLength _savedSplitterWidth = new GridLength(5);
        private GridLength _savedChartWidth = new GridLength(2, GridUnitType.Star);
        /// <summary>
        /// Each entry reverts one whole paste. Ctrl+V pushes, Ctrl+Z pops, and a DataContext change
        /// clears it because the actions refer to the old points.
        /// </summary>
        private readonly Stack<Action> _undoStack = new Stack<Action>();

        public ErrorMap1DView()
        {
            InitializeComponent();

            this.DataContextChanged += OnDataContextChanged;
            // Chart subscription, scope layout, theme and cell style wait for Loaded because they
            // touch named elements of the visual tree.
            this.Loaded += (s, e) =>
            {
                _isLoaded = true;
                ResubscribeChart();
                ApplyScopeState(_viewModel?.IsScopeVisible ?? false);
                _currentTheme = ThemeService.CurrentTheme;
                RefreshChartTheme();
                SetupCorrectionCellStyle();
            };
            this.IsVisibleChanged += (s, e) =>
            {
                // Keeps the view model's IsActive in step with visibility, so a hidden view
                // reports itself inactive.
                if (_viewModel != null) _viewModel.IsActive = (bool)e.NewValue;
            };
        }

        /// <summary>
        /// Dark theme gives orange at low alpha over the dark background; anything else gives an
        /// opaque pale orange.
        /// </summary>
        private System.Windows.Media.Color GetWarnColor() =>
            _currentTheme == "Dark"
                ? System.Windows.Media.Color.FromArgb(0x18, 0xFF, 0x8F, 0x00)  // #FF8F00 @ 9.4%
                : System.Windows.Media.Color.FromRgb(0xFF, 0xF0, 0xE0);         // light orange bg

        /// <summary>
        /// Builds a style for the "Correction" column cells that paints the warning brush when the
        /// row object's IsBoundaryRow is true. The brush is captured at creation, so a theme change
        /// must rebuild the style. Returns quietly if the column is absent.
        /// </summary>
        private void SetupCorrectionCellStyle()
        {
            var correctionCol = CorrectionGrid.Columns["Correction"];
            if (correctionCol == null) return;

            var warnBrush = new System.Windows.Media.SolidColorBrush(GetWarnColor());

            // Apply boundary warning background on LightweightCellEditor directly.
            var cellStyle = new Style(typeof(LightweightCellEditor));
            var trigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("RowData.Row.IsBoundaryRow"),
                Value = true
            };
            trigger.Setters.Add(new Setter(LightweightCellEditor.BackgroundProperty, warnBrush));
            cellStyle.Triggers.Add(trigger);
            correctionCol.CellStyle = cellStyle;
        }

        public void SetTheme(string themeName)
        {
            // A null theme name falls back to "Light".
            _currentTheme = themeName ?? "Light";
            RefreshChartTheme();
        }

        private void RefreshChartTheme()
        {
            // The view resources and the boundary cell style are refreshed before the null check,
            // so they still update when the chart is not available.
            this.Resources["LabelForeground"] = new System.Windows.Media.SolidColorBrush(
                _currentTheme == "Dark"
                    ? System.Windows.Media.Colors.White
                    : System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44));
            this.Resources["WarnBackground"] = new System.Windows.Media.SolidColorBrush(GetWarnColor());
            SetupCorrectionCellStyle();

            if (CorrectionChart == null)
            {
                return;
            }

            var plot = CorrectionChart.Plot;
            // Recolours figure, data area, axes and grid lines for the chosen theme, then redraws.
            if (_currentTheme == "Dark")
            {
                plot.FigureBackground.Color = Color.FromHex("#181818");
                plot.DataBackground.Color = Color.FromHex("#1f1f1f");
                plot.Axes.Color(Color.FromHex("#d7d7d7"));
                plot.Grid.MajorLineColor = Color.FromHex("#404040");
            }
            else
            {
                plot.FigureBackground.Color = Colors.White;
                plot.DataBackground.Color = Colors.White;
                plot.Axes.Color(Colors.Black);
                plot.Grid.MajorLineColor = Colors.Black.WithAlpha(0.2);
            }

            CorrectionChart.Refresh();
        }

        private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is marked inactive before the view lets go of it.
            if (e.OldValue is ErrorMap1DViewModel oldVm)
            {
                oldVm.IsActive = false;
            }

            // Must run while _viewModel still holds the old view model, because UnsubscribeChart
            // detaches from whatever _viewModel refers to.
            UnsubscribeChart();
            _viewModel = DataContext as ErrorMap1DViewModel;
            _undoStack.Clear();

            if (_viewModel != null)
            {
                _viewModel.IsActive = true;
            }

            // Before Loaded this is skipped; the Loaded handler subscribes and applies the scope
            // state instead.
            if (_isLoaded)
            {
                ResubscribeChart();
                ApplyScopeState(_viewModel?.IsScopeVisible ?? false);
            }
        }

        private void ResubscribeChart()
        {
            // Always detaches first, so repeated calls never attach a handler twice.
            UnsubscribeChart();
            if (_viewModel == null)
            {
                return;
            }

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.CorrectionPoints.CollectionChanged += OnCollectionChanged;
            _viewModel.AutoScaleRequested += AutoScaleChart;
            _viewModel.DecompTrackingUpdated += OnDecompTrackingUpdated;
            _viewModel.EposRposTrackingUpdated += OnEposRposTrackingUpdated;

            // Existing points are hooked here; points added later are hooked in
            // OnCollectionChanged.
            foreach (CorrectionPoint1D point in _viewModel.CorrectionPoints)
            {
                point.PropertyChanged += OnPointPropertyChanged;
                _subscribedPoints.Add(point);
            }

            // After subscribing, the chart is drawn once and fitted to the data.
            UpdateChart();
            AutoScaleChart();
        }

        private void UnsubscribeChart()
        {
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.CorrectionPoints.CollectionChanged -= OnCollectionChanged;
                _viewModel.AutoScaleRequested -= AutoScaleChart;
                _viewModel.DecompTrackingUpdated -= OnDecompTrackingUpdated;
                _viewModel.EposRposTrackingUpdated -= OnEposRposTrackingUpdated;
            }

            // Walks the tracked list rather than the current collection, so points already removed
            // are detached too.
            foreach (CorrectionPoint1D point in _subscribedPoints)
            {
                point.PropertyChanged -= OnPointPropertyChanged;
            }

            _subscribedPoints.Clear();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only GridDisplayFormat matters here; it makes the grid redisplay values in the new
            // format.
            if (e.PropertyName == nameof(ErrorMap1DViewModel.GridDisplayFormat))
            {
                CorrectionGrid.RefreshData();
            }
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // New points are hooked and tracked, removed points are unhooked and dropped, then the
            // chart is redrawn.
            if (e.NewItems != null)
            {
                foreach (CorrectionPoint1D point in e.NewItems)
                {
                    point.PropertyChanged += OnPointPropertyChanged;
                    _subscribedPoints.Add(point);
                }
            }

            if (e.OldItems != null)
            {
                foreach (CorrectionPoint1D point in e.OldItems)
                {
                    point.PropertyChanged -= OnPointPropertyChanged;
                    _subscribedPoints.Remove(point);
                }
            }

            UpdateChart();
        }

        private void OnPointPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any property change on any point rebuilds the whole chart.
            UpdateChart();
        }

        private void UpdateChart()
        {
            // Rebuilds the plot from nothing each call: zero line, main series, labels, then
            // optional tracking markers. Axis limits are not changed here, so the view stays where
            // the user left it until AutoScaleChart runs.
            if (_viewModel == null || CorrectionChart == null)
            {
                return;
            }

            ScottPlot.Plot plot = CorrectionChart.Plot;
            ObservableCollection<CorrectionPoint1D> points = _viewModel.CorrectionPoints;

            plot.Clear();

            ScottPlot.Plottables.HorizontalLine zeroLine = plot.Add.HorizontalLine(0.0);
            zeroLine.LineWidth = 1f;
            zeroLine.Color = Color.FromHex("#FF8F00");
            // The zero line is always added but shown only when the checkbox is ticked; a null
            // checkbox counts as unticked.
            zeroLine.IsVisible = ShowZeroLineCheckBox?.IsChecked == true;

            // With zero or one point no series is drawn, though tracking markers can still appear.
            if (points.Count >= 2)
            {
                double[] xs = new double[points.Count];
                double[] ys = new double[points.Count];

                // Points are plotted in collection order, so the line joins neighbouring entries
                // rather than positions sorted by value.
                for (int i = 0; i < points.Count; i++)
                {
                    xs[i] = points[i].Position;
                    ys[i] = points[i].Correction;
                }

                ScottPlot.Plottables.Scatter scatter = plot.Add.Scatter(xs, ys);
                scatter.Color = new Color(66, 165, 245);
                scatter.LineWidth = 2f;
                scatter.MarkerSize = 8f;
            }

            // Falls back to "mm" when the view model gives no unit label.
            string unit = _viewModel?.CorrectionUnitLabel ?? "mm";
            plot.XLabel("Position (mm)");
            plot.YLabel($"Correction ({unit})");
            plot.Title("1D Error Map");

            // A marker is drawn only when tracking is on and the view model supplies a point;
            // LineWidth 0 shows it as a lone dot.
            if (_viewModel.IsDecompTracking && _viewModel.TryGetDecompTrackingPoint(out double decompX, out double decompY))
            {
                ScottPlot.Plottables.Scatter decompPoint = plot.Add.Scatter(new double[] { decompX }, new double[] { decompY });
                decompPoint.Color = new Color(0xDC, 0x32, 0x32, 0xFF);  // 밝은 빨강
                decompPoint.LineWidth = 0;
                decompPoint.MarkerSize = 8f;
                decompPoint.MarkerShape = MarkerShape.FilledCircle;
            }

            if (_viewModel.IsEposRposTracking && _viewModel.TryGetEposRposTrackingPoint(out double eposX, out double eposY))
            {
                ScottPlot.Plottables.Scatter eposPoint = plot.Add.Scatter(new double[] { eposX }, new double[] { eposY });
                eposPoint.Color = new Color(0x00, 0x8C, 0x00, 0xFF);  // 진초록
                eposPoint.LineWidth = 0;
                eposPoint.MarkerSize = 8f;
                eposPoint.MarkerShape = MarkerShape.FilledCircle;
            }

            CorrectionChart.Refresh();
        }

        private void OnShowZeroLineChanged(object sender, RoutedEventArgs e)
        {
            UpdateChart();
        }

        private void OnDecompTrackingChanged(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }

            // The checkbox state goes to the view model, which raises DecompTrackingUpdated when
            // it has a new point.
            _viewModel.IsDecompTracking = DecompTrackingCheckBox.IsChecked == true;
        }

        private void OnDecompTrackingUpdated()
        {
            // Queues the redraw on the view's dispatcher instead of drawing inline, so it runs on
            // the UI thread whatever thread raises the event.
            Dispatcher.InvokeAsync(() => UpdateChart());
        }

        private void OnEposRposTrackingChanged(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }

            _viewModel.IsEposRposTracking = EposRposTrackingCheckBox.IsChecked == true;
        }

        private void OnEposRposTrackingUpdated()
        {
            Dispatcher.InvokeAsync(() => UpdateChart());
        }

        private void AutoScaleChart()
        {
            if (CorrectionChart == null)
            {
                return;
            }

            // Fits both axes to the plottables currently on the plot.
            CorrectionChart.Plot.Axes.AutoScale();
            CorrectionChart.Refresh();
        }

        private void OnScopeToggleClick(object sender, RoutedEventArgs e)
        {
            // Toggles from the view's own state, and records the new state in the view model so a
            // later reload or DataContext change restores it.
            bool newState = !_scopeVisible;
            if (_viewModel != null)
            {
                _viewModel.IsScopeVisible = newState;
            }

            ApplyScopeState(newState);
        }

        // 스코프 열고 닫기
        private void ApplyScopeState(bool visible)
        {
            // Widths are saved only when going from shown to hidden, and restored only when going
            // from hidden to shown. Repeated calls with the same state therefore never overwrite
            // the saved widths with zeros. For example, if the user drags the chart to 3* and
            // closes it, 3* is saved and both columns become 0; reopening restores 3*.
            bool wasVisible = _scopeVisible;
            _scopeVisible = visible;
            if (visible)
            {
                if (!wasVisible)
                {
                    MainContentGrid.ColumnDefinitions[1].MinWidth = 0;
                    MainContentGrid.ColumnDefinitions[1].Width = _savedSplitterWidth;
                    // While open the chart column keeps at least 200 px; on closing, MinWidth is
                    // zeroed so the zero Width can take effect.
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

        // ctrl + c로 엑셀 이관
        private void CopyGridToClipboard(GridControl grid)
        {
            // Copies selected data rows in ascending handle order, or the focused row when nothing
            // is selected. Each row becomes one line: position, a tab and correction in N mode,
            // otherwise correction alone, all in the current culture.
            if (grid == null || _viewModel == null)
            {
                return;
            }
            if (grid.View is not TableView tableView)
            {
                return;
            }

            // Negative handles are not data rows and are filtered out.
            int[] handles = grid.GetSelectedRowHandles()
                .Where(h => h >= 0).OrderBy(h => h).ToArray();
            if (handles.Length == 0)
            {
                int focused = tableView.FocusedRowHandle;
                if (focused < 0)
                    return;
                handles = new[] { focused };
            }

            StringBuilder sb = new StringBuilder();
            bool nMode = _viewModel.IsMapNMode;
            foreach (int handle in handles)
            {
                // Rows that are not correction points are skipped.
                if (grid.GetRow(handle) is not CorrectionPoint1D pt) continue;
                if (nMode) sb.Append(pt.Position.ToString(CultureInfo.CurrentCulture)).Append('\t');
                sb.AppendLine(pt.Correction.ToString(CultureInfo.CurrentCulture));
            }

            // The trailing newline is trimmed so pasting into a spreadsheet does not add an empty
            // row.
            if (sb.Length > 0)
                Clipboard.SetText(sb.ToString().TrimEnd('\r', '\n'));
        }

        private void OnAutoscaleClick(object sender, RoutedEventArgs e)
        {
            AutoScaleChart();
        }

        private void OnCorrectionGridShownEditor(object? sender, EventArgs e)
        {
            (sender as TableView)?.ActiveEditor?.SelectAll();
        }

        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }

            ObservableCollection<CorrectionPoint1D> points = _viewModel.CorrectionPoints;
            if (points.Count == 0)
            {
                return;
            }

            // Finds the nearest point in screen terms. A 10 px step is converted to data units on
            // each axis, and every distance is divided by that size, so X and Y are weighed in
            // pixels rather than data units. Example: if 10 px is 5 mm on X and 0.01 on Y, a point
            // 5 mm and 0.01 away scores 1 + 1 = 2.
            System.Windows.Point mousePos = e.GetPosition(CorrectionChart);
            Coordinates origin = CorrectionChart.Plot.GetCoordinates(new Pixel(mousePos.X, mousePos.Y));
            Coordinates offset = CorrectionChart.Plot.GetCoordinates(new Pixel(mousePos.X + 10.0, mousePos.Y + 10.0));
            double pixelSizeX = Math.Abs(offset.X - origin.X);
            // A collapsed axis gives a near-zero size; it is replaced with 1 to avoid dividing by
            // zero.
            if (pixelSizeX < 1e-10) pixelSizeX = 1.0;
            double pixelSizeY = Math.Abs(offset.Y - origin.Y);
            if (pixelSizeY < 1e-10) pixelSizeY = 1.0;

            int closest = 0;
            double closestDist = double.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                double dx = (points[i].Position - origin.X) / pixelSizeX;
                double dy = (points[i].Correction - origin.Y) / pixelSizeY;
                double sqDist = dx * dx + dy * dy;
                if (sqDist < closestDist)
                {
                    closestDist = sqDist;
                    closest = i;
                }
            }

            // The nearest point is selected in the grid, scrolled into view, and its position
            // becomes the view model's test target.
            CorrectionGrid.CurrentItem = points[closest];
            (CorrectionGrid.View as TableView)?.ScrollIntoView(closest);
            _viewModel.TestTargetPosition = points[closest].Position;
        }

        private void OnParameterKeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control and is marked handled so the TextBox does
            // nothing else with it.
            if (e.Key == Key.Return && sender is System.Windows.Controls.TextBox tb)
            {
                tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        private void OnCorrectionGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl on its own matches, so Ctrl+Shift+Z is ignored. The key is consumed even
            // when there is nothing to undo.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                if (_undoStack.Count > 0)
                    _undoStack.Pop()();
                e.Handled = true;
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                CopyGridToClipboard(sender as GridControl);
                e.Handled = true;
                return;
            }

            if (Keyboard.Modifiers != ModifierKeys.Control || e.Key != Key.V)
                return;

            if (_viewModel == null)
                return;

            // Parsing comes first; null means the clipboard could not be read or held no text.
            double?[,] clipboard = ParseExcelClipboard();
            if (clipboard == null)
                return;

            GridControl? gridControl = sender as GridControl;
            TableView? tableView = gridControl?.View as TableView;
            if (tableView == null)
                return;
            // The open editor is closed before writing, so the paste goes to the row objects
            // rather than to pending editor text.
            tableView.HideEditor();
            int startRowHandle = tableView.FocusedRowHandle;
            int startVisibleIndex = gridControl!.GetRowVisibleIndexByHandle(startRowHandle);

            string? currentField = gridControl!.CurrentColumn?.FieldName;
            // Pasteable columns in order: Position only in N mode, then Correction. The first
            // clipboard column lands on the current column if it is pasteable, otherwise on the
            // last one. Example: in N mode with Correction current, a two-column paste writes the
            // first column to Correction and drops the second.
            List<string> columns = new List<string>();
            if (_viewModel.IsMapNMode) columns.Add("Position");
            columns.Add("Correction");
            int startCol = currentField != null ? columns.IndexOf(currentField) : -1;
            if (startCol < 0) startCol = columns.Count - 1;

            int numRows = clipboard.GetLength(0);
            int numCols = clipboard.GetLength(1);
            List<Action> undoActions = new List<Action>();

            // Rows follow visible order from the focused row. The paste stops at the first row
            // past the grid's end or at a row that is not a correction point.
            for (int dr = 0; dr < numRows; dr++)
            {
                int targetHandle = gridControl.GetRowHandleByVisibleIndex(startVisibleIndex + dr);
                if (startRowHandle < 0 || targetHandle < 0 || gridControl.GetRow(targetHandle) is not CorrectionPoint1D point) break;

                for (int dc = 0; dc < numCols; dc++)
                {
                    int targetCol = startCol + dc;
                    if (targetCol >= columns.Count) break;

                    // Empty or non-numeric cells are skipped, leaving that value as it was.
                    if (clipboard[dr, dc] is not double val) continue;
                    if (columns[targetCol] == "Position" && _viewModel.IsMapNMode)
                    {
                        double oldVal = point.Position;
                        // Each cell's old value is captured before the write, so undo puts back
                        // exactly what the paste replaced.
                        undoActions.Add(() => point.Position = oldVal);
                        point.Position = val;
                    }
                    else if (columns[targetCol] == "Correction")
                    {
                        double oldVal = point.Correction;
                        undoActions.Add(() => point.Correction = oldVal);
                        point.Correction = val;
                    }
                }
            }

            // All cells from one paste form a single undo step; nothing is pushed when no cell was
            // written.
            if (undoActions.Count > 0)
            {
                _undoStack.Push(() => { foreach (Action a in undoActions) a(); });
            }
            e.Handled = true;
        }

        private static double?[,]? ParseExcelClipboard()
        {
            string? text;
            // Any exception from clipboard access yields null, as does an empty text.
            try { text = Clipboard.GetText(); } catch { return null; }
            if (string.IsNullOrEmpty(text))
                return null;

            // Splits rows on any newline style after trimming the trailing newline, so a
            // spreadsheet copy's final line break adds no empty row.
            string[] lines = text.TrimEnd('\r', '\n').Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            if (lines.Length == 0) return null;

            List<double?[]> rows = new List<double?[]>();
            int maxCols = 0;
            foreach (string line in lines)
            {
                string[] cells = line.Split('\t');
                double?[] row = new double?[cells.Length];
                for (int c = 0; c < cells.Length; c++)
                {
                    string cell = cells[c].Trim();

                    // Each trimmed cell is tried as an invariant-culture number first, then in the
                    // current culture; a cell that fails both stays null.
                    if (double.TryParse(cell, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ||
                        double.TryParse(cell, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                        row[c] = v;
                }
                rows.Add(row);
                if (cells.Length > maxCols) maxCols = cells.Length;
            }

            // The result is rectangular, as wide as the longest row, and short rows are padded
            // with null. Example: "1\t2\n3" gives rows {1, 2} and {3, null}.
            double?[,] result = new double?[rows.Count, maxCols];
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Length; c++)
                    result[r, c] = rows[r][c];
            }

            return result;
        }

        private void OnJogButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement? btn = sender as FrameworkElement;
            if (btn == null) return;
            // Capturing the mouse keeps events coming to the button even if the pointer leaves it
            // while held.
            btn.CaptureMouse();
            if (_viewModel != null)
            {
                // The reference axis has the pair of jog buttons whose StackPanel sits in column 2
                // of the bottom grid; the left pair is in column 0. Moving either StackPanel to
                // another column changes which motor these buttons drive.
                bool isRefAxis = btn.Parent is UIElement hostEl && System.Windows.Controls.Grid.GetColumn(hostEl) == 2;
                // A Tag of "plus" means the positive direction; any other Tag, or none, means
                // negative.
                bool isPlus = "plus".Equals(btn.Tag?.ToString());
                _viewModel.StartJog(isRefAxis, isPlus);
            }
            e.Handled = true;
        }

        private void OnJogButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement? btn = sender as FrameworkElement;
            // The jog is not stopped here; releasing capture ends it, and OnJogButtonLostCapture
            // does the stopping.
            btn?.ReleaseMouseCapture();
        }

        private void OnJogButtonLostCapture(object sender, MouseEventArgs e)
        {
            FrameworkElement? btn = sender as FrameworkElement;
            if (btn != null && _viewModel != null)
            {
                // The axis is found the same way as in OnJogButtonDown, so the jog started there
                // is the one stopped. This also runs when capture is lost for any other reason.
                bool isRefAxis = btn.Parent is UIElement hostEl && System.Windows.Controls.Grid.GetColumn(hostEl) == 2;
                _viewModel.StopJog(isRefAxis);
            }
        }
    }
}
