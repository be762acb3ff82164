/*
 * Loads, saves and lays out the scope's per-address settings, and draws the live accumulated
 * preview. ReloadFromConfig reads the stored settings for IpAddress and applies the global
 * settings, trigger, layout, signals and chart titles in that order. It does this inside
 * RunWithoutSavingSettings. _masterSignalConfigs is the shared store of signal configs keyed by
 * ChartIndex, and it can hold entries for charts the current layout does not show. SetLayout and
 * the save path fold the visible charts back into that store, so shrinking and then regrowing the
 * layout restores a chart's signals. RebuildChartGrid recreates every plot control, so the axis
 * links and the per-chart PlotControl references are rebuilt after it runs.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using ScottPlot.WPF;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using JalviNor.RtScope.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeView : UserControl, INotifyPropertyChanged, JalviNor.RtScope.Services.IScopeMeasurementRunner
    {
        // ── 트리거 설정 ──────────────────────────────────────────────

        private bool ReloadTriggerSettings()
        {
            // Returns false and leaves TriggerSettings unchanged when no settings are stored for
            // IpAddress; the mode, slope, value type and compare fields are stored as text and go
            // through the Parse helpers.
            var s = RtScopeConfigService.Instance.GetSettings(IpAddress);
            if (s == null) return false;
            var t = TriggerSettings;
            t.Enabled    = s.RtTrigger.Enabled;
            t.Mode       = RtScopeTriggerSettings.ParseMode(s.RtTrigger.Mode);
            t.Channel    = s.RtTrigger.Channel;
            t.Slope      = RtScopeTriggerSettings.ParseSlope(s.RtTrigger.Slope);
            t.Level      = s.RtTrigger.Level;
            t.PretriggerEnabled    = s.RtTrigger.PretriggerEnabled;
            t.PretriggerMs         = s.RtTrigger.PretriggerMs;
            t.PretriggerRequireFull = s.RtTrigger.PretriggerRequireFull;
            var e = t.External;
            // A missing external variable name becomes an empty string, so VariableName is never
            // set to null on this path.
            e.VariableName   = s.RtTrigger.ExtVariable ?? "";
            e.ValueType      = ExternalTriggerCondition.ParseValueType(s.RtTrigger.ExtValueType);
            e.UseIndex       = s.RtTrigger.ExtUseIndex;
            e.Index          = s.RtTrigger.ExtIndex;
            e.Compare        = ExternalTriggerCondition.ParseCompareOp(s.RtTrigger.ExtCompare);
            e.Value          = s.RtTrigger.ExtValue;
            e.PollIntervalMs = s.RtTrigger.ExtPollMs;
            return true;
        }

        private void BtnRtSave_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs a live connection, a non-empty address and a positive port; if any is
            // missing the click does nothing and shows no message.
            if (IsConnected && !string.IsNullOrEmpty(IpAddress) && Port > 0)
            {
                SaveCurrentConfig();
                DXMessageBox.Show("Saved successfully.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnRtLoad_Click(object sender, RoutedEventArgs e)
        {
            // The success message is shown even when ReloadFromConfig returned early because the
            // address, port or stored settings were missing.
            ReloadFromConfig();
            DXMessageBox.Show("Loaded successfully.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void SaveCurrentConfig()
        {
            // GetSignalConfigs first copies the visible charts' signals into the master list, so
            // the saved signals also include entries for chart indices beyond the current layout.
            var signals = GetSignalConfigs();
            var charts = GetChartConfigs();
            RtScopeConfigService.Instance.SaveSettings(IpAddress, Port, signals, charts, ChartViewModels.Count);
        }

        private void ReloadFromConfig()
        {
            // Settings are looked up by IpAddress, so without an address or a positive port there
            // is nothing to load.
            if (string.IsNullOrEmpty(IpAddress) || Port <= 0) return;

            var config = RtScopeConfigService.Instance.GetSettings(IpAddress);
            if (config == null) return;

            // 설정 리로드 시 SettingChanged를 통한 불필요한 파일 저장 방지
            RunWithoutSavingSettings(() =>
            {
                // The layout is set before LoadSignals so that ChartViewModels has its final count
                // when signals are distributed by index. SetLayout may fill new charts from the
                // old master list or with default signals, but LoadSignals then clears and refills
                // every chart.
                ReloadGlobalSettings(config);
                ReloadTriggerSettings();
                SyncRunModeButtons();

                // 1. 레이아웃 복구
                SetLayout(config.RtGeneral.Layout);

                // 2. 신호 설정 로드 및 UI 적용
                LoadSignals(config.RtSignals);

                // 3. 차트 이름 복구
                if (config.RtCharts != null)
                {
                    foreach (var cConfig in config.RtCharts)
                    {
                        // Titles for chart indices at or beyond the current chart count are
                        // skipped.
                        if (cConfig.ChartIndex < ChartViewModels.Count)
                            ChartViewModels[cConfig.ChartIndex].Title = cConfig.Title;
                    }
                }
            });
        }

        private void LoadSignals(IEnumerable<RtScopeSignalConfig> configs)
        {
            // A null list is treated as empty, which ends with a single default signal on the
            // first chart.
            if (configs == null) configs = new List<RtScopeSignalConfig>();

            // 차트별로 분류하기 전에 마스터 데이터 저장
            _masterSignalConfigs = configs.ToList();

            // 기존 신호 제거
            foreach (var vm in ChartViewModels)
            {
                // Handlers are detached before Clear, so the removed signal objects stop raising
                // OnSignalPropertyChanged here.
                foreach (var existing in vm.Signals)
                    existing.PropertyChanged -= OnSignalPropertyChanged;
                vm.Signals.Clear();
            }

            // 설정된 신호를 ViewModel에 추가
            for (int ci = 0; ci < ChartViewModels.Count; ci++)
            {
                // Configs whose ChartIndex is outside the current chart range stay in the master
                // list without being shown, and SetLayout picks them up if the layout grows.
                var configsForChart = _masterSignalConfigs.Where(c => c.ChartIndex == ci);
                foreach (var cfg in configsForChart)
                    ChartViewModels[ci].Signals.Add(cfg.ToSignal());
            }

            // 만약 신호가 하나도 없다면 첫 번째 차트에 기본 신호 추가
            if (!_masterSignalConfigs.Any() && ChartViewModels.Count > 0)
                AddSignal(ChartViewModels[0]);
        }

        /// <summary>
        /// For each visible chart index, the master entries are replaced with fresh configs built
        /// from that chart's current signals. Entries for higher indices are kept. Example: with
        /// entries for charts 0–3 and a layout of 2, entries 0 and 1 are rebuilt and entries 2 and
        /// 3 survive.
        /// </summary>
        private void UpdateMasterConfig()
        {
            for (int ci = 0; ci < ChartViewModels.Count; ci++)
            {
                _masterSignalConfigs.RemoveAll(c => c.ChartIndex == ci);
                foreach (var sig in ChartViewModels[ci].Signals)
                {
                    // The config is built from the live signal, and ChartIndex is overwritten with
                    // the chart it currently sits in.
                    _masterSignalConfigs.Add(new RtScopeSignalConfig(sig) { ChartIndex = ci });
                }
            }
        }

        private List<RtScopeSignalConfig> GetSignalConfigs()
        {
            UpdateMasterConfig();
            // A copy is returned, so callers cannot change the master list.
            return _masterSignalConfigs.ToList();
        }

        private List<ChartSettings> GetChartConfigs()
        {
            var list = new List<ChartSettings>();
            for (int i = 0; i < ChartViewModels.Count; i++)
                list.Add(new ChartSettings { ChartIndex = i, Title = ChartViewModels[i].Title });
            return list;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public bool IsTimeAxisLinked
        {
            get => _isTimeAxisLinked;
            set
            {
                // Setting the same value does nothing. A change re-applies linking to both the
                // live charts and the record charts, each group linked only within itself.
                if (_isTimeAxisLinked == value) return;
                _isTimeAxisLinked = value;
                OnPropertyChanged();
                ApplyTimeAxisLinkState(this.ChartViewModels);
                ApplyTimeAxisLinkState(this.RecordChartViewModels);
            }
        }

        /// <summary>
        /// Collects the plots of view models that currently have a control, removes their existing
        /// links, and, when linking is on, links every ordered pair. Four plots give twelve Link
        /// calls.
        /// </summary>
        private void ApplyTimeAxisLinkState(IEnumerable<RtScopeViewModel> viewModels)
        {
            // Apply or remove X axis linking across all plot controls
            var plots = viewModels
                .Where(vm => vm.PlotControl != null)
                .Select(vm => vm.PlotControl.Plot)
                .ToList();

            // Always clear existing links first to prevent duplicates/leaks
            foreach (var plot in plots)
            {
                plot.Axes.UnlinkAll();
            }

            if (!IsTimeAxisLinked) return;

            // Link all plots to each other along the X-axis
            foreach (var plot1 in plots)
            {
                foreach (var plot2 in plots)
                {
                    if (plot1 != plot2)
                    {
                        // The two flags link the X axis and leave the Y axes independent.
                        plot1.Axes.Link(plot2, true, false);
                    }
                }
            }
        }

        // ── 레이아웃 관리 ─────────────────────────────────────────

        public void SetLayout(int count)
        {
            // The requested count is clamped to the range 1..MaxCharts; for example, 0 becomes 1.
            count = Math.Max(1, Math.Min(MaxCharts, count));

            // 레이아웃 변경 전 현재 채널 설정을 마스터 보관소에 백업
            UpdateMasterConfig();

            // 차트 VM 추가
            int existing = ChartViewModels.Count;
            while (ChartViewModels.Count < count)
            {
                // Titles are one-based: with two charts, the new third one is titled "Chart 3".
                int idx = ChartViewModels.Count + 1;
                var vm = new RtScopeViewModel() { Title = $"Chart {idx}" };
                SubscribeToSignals(vm);
                ChartViewModels.Add(vm);
            }

            // 필요 없는 차트 VM 제거
            while (ChartViewModels.Count > count)
            {
                // Charts are always removed from the end. Their handlers are detached, their
                // signals are dropped from AllSignals and the live layer forgets them. Their
                // master entries stay because UpdateMasterConfig ran above.
                var vmRemoved = ChartViewModels[ChartViewModels.Count - 1];
                vmRemoved.Signals.CollectionChanged -= OnSignalsCollectionChanged;
                vmRemoved.PropertyChanged -= OnChartVmPropertyChanged;
                foreach (var sig in vmRemoved.Signals)
                {
                    sig.PropertyChanged -= OnSignalPropertyChanged;
                    AllSignals.Remove(sig);
                }
                _liveLayer.Forget(vmRemoved);
                ChartViewModels.RemoveAt(ChartViewModels.Count - 1);
            }

            OnPropertyChanged(nameof(ChartNumbers));
            OnPropertyChanged(nameof(LayoutCount));

            // 신규 차트에 설정된 신호 배치 또는 기본 신호 생성

            for (int i = existing; i < count; i++)
            {
                // Only charts created in this call are filled, because the loop starts at the old
                // count; when the layout shrinks it does not run, and existing charts keep their
                // signals.
                var configs = _masterSignalConfigs.Where(c => c.ChartIndex == i).ToList();
                if (configs.Any())
                {
                    foreach (var cfg in configs)
                        ChartViewModels[i].Signals.Add(cfg.ToSignal());
                }
                else
                {
                    AddSignal(ChartViewModels[i]);
                }
            }

            // Rebuilding creates new plot controls for every chart, not just the added ones.
            RebuildChartGrid();

            // When the selected chart was removed, selection falls back to the first chart.
            if (!ChartViewModels.Contains(SelectedChart))
                SelectedChart = ChartViewModels.FirstOrDefault();

            UpdateRecordCheckability();
        }

        /// <summary>
        /// Maps a chart count to a rows×columns grid. Three charts get a 2×2 grid with one cell
        /// left for spanning. One chart, and any count not listed, gets 1×1.
        /// </summary>
        internal static (int rows, int cols) CalcLayout(int n) => n switch
        {
            2 => (1, 2),
            3 => (2, 2),
            4 => (2, 2),
            5 => (2, 3),
            6 => (2, 3),
            _ => (1, 1),
        };

        /// <summary>
        /// 그리드에 행/열 정의와 Splitter 격자를 채워 넣고, 차트 칸을 배치할 열 수(<paramref name="count"/>에 따른 cols)를 반환한다.
        /// </summary>
        private static int BuildChartGridScaffold(Grid grid, int count)
        {
            // The grid alternates content tracks and splitter tracks, so r rows need rows*2-1 row
            // tracks. For 5 charts (2×3) that is 3 row tracks and 5 column tracks, and chart cells
            // sit at even track indices.
            var (rows, cols) = CalcLayout(count);
            int contentRows = rows  * 2 - 1;
            int contentCols = cols * 2 - 1;

            // 마지막 행에 실제 꽉 차는 칸 수
            int cellsInLastRow = count - (rows - 1) * cols;

            for (int r = 0; r < rows; r++)
            {
                // Content rows share the height equally, with a 60 px minimum; an auto-sized track
                // between them holds the splitter.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 60 });
                if (r < rows - 1)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int c = 0; c < cols; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 80 });
                if (c < cols - 1)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // 행 사이 수평 Splitter
            for (int r = 0; r < rows - 1; r++)
            {
                // Each horizontal splitter sits on an odd row track and spans every column track,
                // resizing the content rows above and below it.
                var hs = new GridSplitter
                {
                    Height = 1,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ShowsPreview = false,
                };
                Grid.SetRow(hs, r * 2 + 1);
                Grid.SetColumn(hs, 0);
                Grid.SetColumnSpan(hs, contentCols);
                grid.Children.Add(hs);
            }

            // 열 사이 수직 Splitter
            for (int c = 0; c < cols - 1; c++)
            {
                // Vertical splitters at or right of the last filled cell of the bottom row stop
                // above that row, because the last chart spans across them. With 5 charts,
                // cellsInLastRow is 2: splitter 0 spans all 3 row tracks and splitter 1 covers
                // only the top row.
                bool isLastColForSplitter = c >= cellsInLastRow - 1;

                var vs = new GridSplitter
                {
                    Width = 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ShowsPreview = false,
                };
                Grid.SetRow(vs, 0);
                Grid.SetColumn(vs, c * 2 + 1);
                // With a single row, (rows-1)*2-1 is -1, and Math.Max raises it to 1. With 3
                // charts in 2×2, cellsInLastRow is 1, so the only splitter covers just the top
                // row.
                Grid.SetRowSpan(vs, isLastColForSplitter ? Math.Max(1, (rows - 1) * 2 - 1) : contentRows);
                grid.Children.Add(vs);
            }

            return cols;
        }

        /// <summary>
        /// 차트 셀을 <paramref name="grid"/>에 배치한다. 마지막 행이 꽉 차지 않으면
        /// 그 행 칸이 열 전체 너비를 차지하도록 ColumnSpan을 설정한다.
        /// </summary>
        private static void PlaceChartCell(Grid grid, UIElement cell, int index, int count, int cols)
        {
            // Charts fill row by row. Index 4 of 5 with 3 columns gives r=1, c=1, which is placed
            // at grid row track 2, column track 2.
            int r = index / cols;
            int c = index % cols;
            Grid.SetRow(cell, r * 2);
            Grid.SetColumn(cell, c * 2);

            // 마지막 차트가 있는 행이 꽉 차지 않으면 남은 열만큼 확장
            int span = (index == count - 1) ? (cols - 1 - c) : 0;
            if (span > 0)
                Grid.SetColumnSpan(cell, span * 2 + 1);

            grid.Children.Add(cell);
        }

        private void RebuildChartGrid()
        {
            // Everything is cleared before rebuilding, including the live layer's state.
            // PlotControl is reset to null so no view model keeps a control that is no longer in
            // the grid. BuildChartCell assigns the new one.
            if (ChartGrid == null) return;
            ChartGrid.Children.Clear();
            ChartGrid.RowDefinitions.Clear();
            ChartGrid.ColumnDefinitions.Clear();
            _liveLayer.Clear();
            foreach (var vm in ChartViewModels)
                vm.PlotControl = null;

            int count = ChartViewModels.Count;
            if (count == 0) return;

            // The returned column count is the one used for the placement maths in PlaceChartCell.
            int cols = BuildChartGridScaffold(ChartGrid, count);

            for (int i = 0; i < count; i++)
                PlaceChartCell(ChartGrid, BuildChartCell(ChartViewModels[i]), i, count, cols);

            // 캡처된 배열이 남아있다면 이어서 그림
            PlotAllRecords(false);

            // 차트 재구성 후에도 시간축 연동 상태 유지 (plot 참조가 새 객체로 교체됨)
            if (IsTimeAxisLinked)
                ApplyTimeAxisLinkState(this.ChartViewModels);
        }

        /// <summary>
        /// Each cell has a title row and a plot row. Three columns hold the stretching title and
        /// two auto-sized buttons, and the plot spans all three columns.
        /// </summary>
        private Grid BuildChartCell(RtScopeViewModel vm)
        {
            var cell = new Grid
            {
                Margin = new Thickness(1),
                DataContext = vm
            };
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleTextBox = new TextBox
            {
                FontWeight = FontWeights.Bold,
                FontSize = 20,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(0, 0, 0, 0),
                BorderThickness = new Thickness(0, 0, 0, 0),
                Background = Brushes.Transparent,
                ToolTip = "클릭하여 차트 이름 변경"
            };
            // The title is bound to the view model's Title and updates on every keystroke. Saving
            // the config happens only on LostFocus.
            titleTextBox.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Title") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            titleTextBox.KeyDown += ChartTitleTextBox_KeyDown;
            titleTextBox.LostFocus += ChartTitleTextBox_LostFocus;
            Grid.SetRow(titleTextBox, 0);
            Grid.SetColumn(titleTextBox, 0);
            cell.Children.Add(titleTextBox);

            var chartAutoFitButton = new DevExpress.Xpf.Core.SimpleButton
            {
                Content = "AutoFit",
                FontSize = 12,
                Width = 65,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 2, 2),
                ToolTip = "이 차트만 AutoFit"
            };
            // Both button handlers capture this chart's view model, so they act on that chart
            // alone.
            chartAutoFitButton.Click += (s, e) => AutoFitChart(vm);
            Grid.SetRow(chartAutoFitButton, 0);
            Grid.SetColumn(chartAutoFitButton, 1);
            cell.Children.Add(chartAutoFitButton);

            var chartCursorCenterButton = new DevExpress.Xpf.Core.SimpleButton
            {
                Content = "Cursor Center",
                FontSize = 12,
                Width = 90,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 2, 2),
                ToolTip = "Cursor A/B를 이 차트의 현재 보이는 영역 중앙으로 옮깁니다(A-B 간격 유지). Cursor가 꺼져 있으면 함께 켜집니다."
            };
            chartCursorCenterButton.Click += (s, e) => CenterCursorOnChart(_liveLayer, vm);
            Grid.SetRow(chartCursorCenterButton, 0);
            Grid.SetColumn(chartCursorCenterButton, 2);
            cell.Children.Add(chartCursorCenterButton);

            var plot = new WpfPlot();
            Grid.SetRow(plot, 1);
            Grid.SetColumn(plot, 0);
            Grid.SetColumnSpan(plot, 3);
            cell.Children.Add(plot);
            // The view model now references its own plot, which AutoFitChart, axis linking, cursor
            // centering and the preview plotting all read.
            vm.PlotControl = plot;

            // The handlers read _liveLayer when each event fires, passing the chart's view model
            // and plot along with it.
            plot.MouseDown += (s, e) => PlotMouseDown(_liveLayer, vm, plot, e);
            plot.MouseMove += (s, e) => PlotMouseMove(_liveLayer, vm, plot, e);
            plot.MouseUp   += (s, e) => PlotMouseUp(_liveLayer, vm, plot);
            // Leaving the plot hides the hover cross line and refreshes so the line disappears
            // right away.
            plot.MouseLeave += (s, e) => { HideHoverCrossLine(_liveLayer, vm); plot.Refresh(); };

            ScopeVisuals.ApplyThemeToPlot(plot, _currentTheme);

            return cell;
        }

        private void AutoFitChart(RtScopeViewModel vm)
        {
            // A chart without a plot control is ignored.
            if (vm.PlotControl == null) return;
            vm.PlotControl.Plot.Axes.AutoScale();
            vm.PlotControl.Refresh();
        }

        // 차트 커서 중앙으로: Cursor A/B를 차트의 현재 보이는 영역 중앙으로 옮긴다.
        // 현재 A-B 간격은 유지하고, 커서가 아직 생성되지 않았으면 그대로 둔다.
        private void CenterCursorOnChart(RtScopeCanvasLayer layer, RtScopeViewModel vm)
        {
            // Cursor가 꺼져 있으면 먼저 켠다.
            if (!IsCursorOn) IsCursorOn = true;
            // The cursor is switched on before the plot and cursor checks, so the click turns
            // cursors on even when nothing is moved.
            if (vm.PlotControl == null) return;

            var pair = layer.CursorOf(vm);
            // If this chart's cursor pair has not been created, the method returns without moving
            // anything.
            if (!pair.IsCreated) return;

            // Example: a view from 0 to 10 has center 5 and width 10. A gap of 8 is clamped to 5,
            // giving cursors at 2.5 and 7.5. A gap of 0 becomes 1, giving 4.5 and 5.5.
            var limits = vm.PlotControl.Plot.Axes.GetLimits();
            double center = (limits.Left + limits.Right) / 2;
            double viewWidth = limits.Right - limits.Left;

            // 기존 A-B 간격(vm.R2 - vm.R1)을 유지하되, 보이는 영역 폭의 절반을 넘지 않도록 클램프
            double gap = Math.Abs(vm.R2 - vm.R1);
            if (gap <= 0) gap = viewWidth * 0.1;            // 커서가 아직 안 놓인 상태였다면 영역 폭의 10%로 기본 간격
            else if (gap > viewWidth * 0.5) gap = viewWidth * 0.5;

            double half = gap / 2;
            pair.MoveTo(center - half, center + half);
            // After the pair is moved, SyncCursorDrag is called with the same layer and view model
            // before the plot is redrawn.
            SyncCursorDrag(layer, vm);
            vm.PlotControl.Refresh();
        }

        private void ChartTitleTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled; other keys reach the text box as usual.
            if (e.Key == Key.Enter)
            {
                // Enter 키를 누르면 포커스를 다음 요소로 이동시켜 LostFocus 이벤트(저장)를 발생시킴
                if (sender is UIElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        private void ChartTitleTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The whole config is saved, not just the title. Unlike the Save button, this does not
            // require IsConnected and shows no message.
            if (!string.IsNullOrEmpty(IpAddress) && Port > 0)
            {
                SaveCurrentConfig();
            }
        }

        // ── 실시간 시각화 ─────────────────────────────────────────

        private void PlotAccumulatedPreview()
        {
            // Nothing is drawn until a buffer, an active-signal snapshot and at least one
            // accumulated sample exist.
            if (_accBuf == null || _activeSnap == null || _totalAccumulated == 0) return;

            // _actualPeriodMs 단일 값으로 X축 계산 → 모든 신호 장수가 달라도 차트별 X축 범위 통일
            for (int ci = 0; ci < ChartViewModels.Count; ci++)
            {
                var vm = ChartViewModels[ci];
                if (vm.PlotControl == null) continue;

                // Each call clears the whole plot and redraws every series from the buffer.
                vm.PlotControl.Plot.Clear();
                // A chart with no snapshot entry uses an empty list, so its rows are drawn without
                // a label or style and without the IsActive check.
                var activeList = ci < _activeSnap.Count ? _activeSnap[ci] : new List<RtScopeSignal>();

                // Each _sigMap entry holds chart index, signal index and buffer row. This chart's
                // entries are drawn in signal order.
                var rows = _sigMap.Where(m => m.Item1 == ci).OrderBy(m => m.Item2).ToList();
                for (int j = 0; j < rows.Count; j++)
                {
                    var (_, signalIdx, dcRow) = rows[j];
                    if (dcRow >= _accBuf.Length) continue;
                    // Rows whose buffer index is out of range are skipped, and so are signals
                    // marked inactive in the snapshot.
                    if (signalIdx < activeList.Count && !activeList[signalIdx].IsActive) continue;

                    // Example: with 500 samples accumulated and a buffer row of length 400, 400
                    // points are drawn.
                    int len = Math.Min(_totalAccumulated, _accBuf[dcRow].Length);
                    if (len <= 0) continue;

                    // 누적된 길이만큼 복사
                    var sliceY = new double[len];
                    // The plot gets its own array of exactly the accumulated length, not the whole
                    // buffer row.
                    Array.Copy(_accBuf[dcRow], sliceY, len);

                    // X축 간격: _actualPeriodMs(ms) → 초
                    double xInterval = _actualPeriodMs / 1000.0;
                    var sig = vm.PlotControl.Plot.Add.Signal(sliceY, xInterval);

                    if (signalIdx < activeList.Count)
                    {
                        sig.LegendText = activeList[signalIdx].VariableName;
                        ApplySignalStyle(sig, activeList[signalIdx]);
                        ApplySignalMinMax(activeList[signalIdx], sliceY);
                        // Only the exact text "Y-Right" sends a series to the right axis, which is
                        // created for the chart when needed.
                        if (activeList[signalIdx].YAxis == "Y-Right")
                            sig.Axes.YAxis = GetOrCreateYRAxis(_liveLayer, vm);
                    }
                }

                // The legend follows the global label setting. Autoscaling on every redraw
                // replaces any zoom the user applied.
                vm.PlotControl.Plot.Legend.IsVisible = GlobalSettings.IsSignalLabelVisible;
                vm.PlotControl.Plot.Axes.AutoScale();

                // Right 축에 연결된 시그널이 없으면 Right 축 정리
                ScopeVisuals.ClearUnusedRightAxis(vm.PlotControl.Plot);

                vm.PlotControl.Refresh();
            }
        }

        public RtMeasurementRecord PrimaryRecord
        {
            get => _primaryRecord;
            set
            {
                // always prevent UI matching loop
                if (_refreshingPrimaryCandidates || value == null) return;
                // already primary — SelectedItem fires during RefreshPrimaryCandidates sync too; skip to avoid re-entrancy
                if (value == _primaryRecord) return;
                // pin only on explicit user selection (rebinding path or null-clear does not pass through here)
                _pinnedRecord = value;
                _primaryRecord = value;
                OnPropertyChanged();
                // After the pin and primary record change, the records are replotted and the
                // record signal view is refreshed, both with the false argument.
                PlotAllRecords(false);
                RefreshRecordSignalsView(false);
            }
        }

        /// <summary>
        /// True only when a pinned record exists, is visible and is still in MeasurementRecords.
        /// </summary>
        private bool IsPinnedRecordUsable
            => _pinnedRecord != null && _pinnedRecord.IsVisible && MeasurementRecords.Contains(_pinnedRecord);
    }
}
