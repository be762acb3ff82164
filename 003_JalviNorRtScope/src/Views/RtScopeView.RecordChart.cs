/*
 * Builds the record-mode chart area from a stored measurement record and keeps it in step with
 * user edits. RebuildRecordChartsFor either reuses the existing charts when the record's
 * structural signature matches the last one, or rebuilds the chart view models, the signal list,
 * the chart picker buttons and the chart grid. Scale/Offset edits on a signal, including those
 * made by Auto Zero, go through OnRecordSignalPropertyChanged, which writes them into the record's
 * lists and the database and then replots. Two flags guard re-entrant events: _rtTabSwitchByCode
 * for tab changes made by code, and _isLoadingRecordTransform while stored transforms are copied
 * into signals.
 */
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// Record 선택 시 차트 탭: Signal/Chart 반복 구조, Scale/Offset.
    /// RtScopeView.xaml.cs 코드비하인드의 partial 분리.
    /// </summary>
    public partial class RtScopeView
    {
        // 연결 중에는 Measure Signals(0), 미연결이면 Record Signals(1) 탭만 허용한다
        private int AllowedRtSignalTabIndex
        {
            // Resolves to RtMeasureTabIndex while connected and RtRecordTabIndex otherwise; both
            // the forced switch and the selection check compare against this.
            get { return IsConnected ? RtMeasureTabIndex : RtRecordTabIndex; }
        }

        /// <summary>
        /// Brings the signal tab in line with the connection state, doing nothing when the tab
        /// control isn't available or already shows the allowed tab.
        /// </summary>
        private void ApplyRtSignalTabForConnection()
        {
            if (SignalTabControl == null)
            {
                return;
            }
            if (SignalTabControl.SelectedIndex == AllowedRtSignalTabIndex)
            {
                return;
            }

            // Setting SelectedIndex raises SelectionChanged synchronously, so the flag must be set
            // first; the handler then treats the change as code-driven and switches the chart
            // grids instead of reverting and showing the message. The finally block clears the
            // flag even if a handler throws.
            _rtTabSwitchByCode = true;
            try
            {
                SignalTabControl.SelectedIndex = AllowedRtSignalTabIndex;
            }
            finally
            {
                _rtTabSwitchByCode = false;
            }
        }

        private void SignalTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 탭 안쪽 컨트롤에서 올라온 SelectionChanged는 무시한다
            if (!ReferenceEquals(e.OriginalSource, SignalTabControl))
            {
                return;
            }
            // The named XAML elements can still be null when a selection event arrives early;
            // nothing is switched in that case.
            if (ChartGrid == null || RecordChartGrid == null || SignalTabControl == null)
            {
                return;
            }

            // 사용자가 연결 상태와 맞지 않는 탭을 고르면 되돌리고 안내한다
            if (!_rtTabSwitchByCode && SignalTabControl.SelectedIndex != AllowedRtSignalTabIndex)
            {
                // Reverting re-enters this handler; with the flag set, that nested call passes the
                // check and switches chart visibility for the allowed tab, so this outer call only
                // shows the message and returns.
                _rtTabSwitchByCode = true;
                try
                {
                    SignalTabControl.SelectedIndex = AllowedRtSignalTabIndex;
                }
                finally
                {
                    _rtTabSwitchByCode = false;
                }
                DevExpress.Xpf.Core.DXMessageBox.Show(
                    IsConnected
                        ? "통신 연결 중에는 Record Signals 구성을 사용할 수 없습니다."
                        : "통신이 연결되어 있지 않으면 Measure Signals 구성을 사용할 수 없습니다.",
                    "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Exactly one of the live chart grid and the record chart grid is visible;
            // ActiveReadoutChart is re-announced so its bindings follow the newly shown grid.
            bool isRecordTab = SignalTabControl.SelectedIndex == RtRecordTabIndex;
            ChartGrid.Visibility = isRecordTab ? Visibility.Collapsed : Visibility.Visible;
            RecordChartGrid.Visibility = isRecordTab ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged(nameof(ActiveReadoutChart));
        }

        /// <summary>
        /// 선택한 레코드의 차트 구성으로 Record 차트/신호 목록을 다시 만든다.
        /// 구성 지문이 같으면 기존 차트를 재사용해 변환만 다시 불러와 재플롯한다.
        /// </summary>
        private void RebuildRecordChartsFor(RtMeasurementRecord record, bool autoFit)
        {
            // The signature is null when the record or its ChartSignalNames is null, so
            // CanReuseRecordCharts fails and such a record always takes the full clearing path
            // below.
            string signature = BuildRecordChartsSignature(record);
            if (CanReuseRecordCharts(signature))
            {
                // Reuse path: chart controls and signal objects stay, keeping their IsActive
                // state; only the new record's Scale/Offset values are copied in. The target must
                // be set first because later edits are persisted to _recordViewTarget.
                _recordViewTarget = record;
                LoadRecordTransformIntoSignals(record);
                PlotRecordChart(autoFit);
                return;
            }

            _recordChartsSignature = signature;
            _recordViewTarget = record;

            // 레코드가 바뀌어도 같은 이름 신호의 표시 여부와 커서 위치는 이어받는다
            var activeByName = RecordAllSignals
                .GroupBy(s => s.VariableName)
                .ToDictionary(g => g.Key, g => g.First().IsActive);
            // Cursor positions come from the first existing chart only and are given to every new
            // chart; both are 0 when no chart existed. Shown state is keyed by name using the
            // first match, so if "A" was hidden in chart 1 and shown in chart 2, every new "A"
            // starts hidden.
            var firstChart = RecordChartViewModels.FirstOrDefault();
            double r1 = firstChart?.R1 ?? 0d;
            double r2 = firstChart?.R2 ?? 0d;

            // Handlers are detached before the collections are cleared so later changes on
            // discarded signal objects no longer persist or replot.
            foreach (var vm in RecordChartViewModels)
            {
                foreach (var sig in vm.Signals)
                {
                    sig.PropertyChanged -= OnRecordSignalPropertyChanged;
                }
            }
            RecordChartViewModels.Clear();
            RecordAllSignals.Clear();
            _recLayer.Clear();

            // With no record or no names, ResetRecordShownCharts leaves the shown set empty
            // because no charts exist, and the picker and grid are rebuilt empty.
            if (record?.ChartSignalNames == null)
            {
                ResetRecordShownCharts();
                RebuildRecordChartPicker();
                RebuildRecordChartGrid();
                return;
            }

            // Channel numbers run across all charts starting at 1, and blank names skipped below
            // take no number: chart 1 with names A, B and chart 2 with C gives channels 1, 2, 3.
            int channel = 0;
            // Charts past MaxCharts are ignored; BuildRecordChartsSignature applies the same
            // limit, so both stay consistent.
            int chartCount = Math.Min(record.ChartSignalNames.Length, MaxCharts);
            for (int ci = 0; ci < chartCount; ci++)
            {
                var chart = new RtScopeViewModel
                {
                    Title = record.ChartTitles != null && ci < record.ChartTitles.Length && !string.IsNullOrEmpty(record.ChartTitles[ci])
                        ? record.ChartTitles[ci]
                        : string.Format("Chart {0}", ci + 1),
                    R1 = r1,
                    R2 = r2
                };
                var names = record.ChartSignalNames[ci] ?? new List<string>();
                // The per-chart style arrays may be null or shorter than the name list; each
                // missing entry falls back to the default in the initializer below.
                var colors = ci < (record.ChartSignalColors?.Length ?? 0) ? record.ChartSignalColors[ci] : null;
                var widths = ci < (record.ChartSignalLineWidths?.Length ?? 0) ? record.ChartSignalLineWidths[ci] : null;
                var types = ci < (record.ChartSignalTypes?.Length ?? 0) ? record.ChartSignalTypes[ci] : null;
                var axes = ci < (record.ChartSignalYAxis?.Length ?? 0) ? record.ChartSignalYAxis[ci] : null;
                for (int si = 0; si < names.Count; si++)
                {
                    if (string.IsNullOrWhiteSpace(names[si]))
                    {
                        continue;
                    }

                    // Names not seen in the previous record start shown.
                    bool isActive = activeByName.TryGetValue(names[si], out bool wasActive) ? wasActive : true;
                    // ChartIndex is 1-based, while si is the position in the record's name list
                    // including blank entries; LoadRecordTransformIntoSignals and
                    // PersistRecordSignalTransform recover that same si through IndexOf.
                    var sig = new RtScopeSignal
                    {
                        ColorHex = colors != null && si < colors.Count ? colors[si] : "#3399FF",
                        LineWidth = widths != null && si < widths.Count ? widths[si] : 1,
                        VariableType = types != null && si < types.Count && !string.IsNullOrEmpty(types[si]) ? types[si] : "Real",
                        YAxis = axes != null && si < axes.Count && !string.IsNullOrEmpty(axes[si]) ? axes[si] : "Y-Left",
                        IsActive = isActive,
                        Scale = record.GetSignalScale(ci, si),
                        Offset = record.GetSignalOffset(ci, si),
                        VariableName = names[si],
                        ChartIndex = ci + 1,
                        ChannelIndex = ++channel
                    };
                    sig.PropertyChanged += OnRecordSignalPropertyChanged;
                    chart.Signals.Add(sig);
                    RecordAllSignals.Add(sig);
                }
                RecordChartViewModels.Add(chart);
            }

            // The full rebuild always plots with auto-fit through RebuildRecordChartGrid, so the
            // autoFit argument only takes effect on the reuse path.
            ResetRecordShownCharts();
            RebuildRecordChartPicker();
            RebuildRecordChartGrid();
            RecordSignalGrid?.ExpandAllGroups();
        }

        // 표시 대상 집합이 비어 있으면 모든 차트를 표시한다
        private bool IsRecordChartShown(int chartNumber)
        {
            return _recordShownCharts.Count == 0 || _recordShownCharts.Contains(chartNumber);
        }

        /// <summary>
        /// Fills the shown set with every chart number, for example {1, 2, 3} for three charts, and
        /// leaves it empty when there are no charts.
        /// </summary>
        private void ResetRecordShownCharts()
        {
            _recordShownCharts.Clear();
            for (int number = 1; number <= RecordChartViewModels.Count; number++)
            {
                _recordShownCharts.Add(number);
            }
        }

        private void RecordSignalGrid_Loaded(object sender, RoutedEventArgs e)
        {
            RecordSignalGrid?.ExpandAllGroups();
        }

        private void OnRecordSignalPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // 레코드 변환을 DB에서 불러오는 중의 값 설정까지 사용자 편집으로 보고
            // 도로 DB에 쓰지 않도록 한다
            if (_isLoadingRecordTransform)
            {
                return;
            }

            // A visibility change only replots, without auto-fit, and is not written to the
            // database.
            if (e.PropertyName == nameof(RtScopeSignal.IsActive))
            {
                PlotRecordChart(false);
            }
            else if (e.PropertyName == nameof(RtScopeSignal.Scale) || e.PropertyName == nameof(RtScopeSignal.Offset))
            {
                // Scale/Offset은 레코드 로드 때 차트 스냅샷에 반영된 값이다. 손으로 바꾸면
                // 화면은 바뀌는데 DB/JSON에는 원래 값이 남아 나중에 다시 열면 처음으로 돌아간다
                PersistRecordSignalTransform(sender as RtScopeSignal);
                PlotRecordChart(false);
            }
        }

        /// <summary>
        /// 레코드 로드 시 저장된 차트번호별 Scale/Offset을 신호에 적용한다.
        /// </summary>
        private void LoadRecordTransformIntoSignals(RtMeasurementRecord record)
        {
            if (record?.ChartSignalNames == null)
            {
                return;
            }

            // Assigning Scale/Offset below raises PropertyChanged; the flag makes
            // OnRecordSignalPropertyChanged ignore those events so loaded values aren't written
            // back. The finally block clears it even if a setter throws.
            _isLoadingRecordTransform = true;
            try
            {
                foreach (var sig in RecordAllSignals)
                {
                    // Maps a signal back to its stored position: ChartIndex 2 with chart names
                    // ["X", "Y"] and VariableName "Y" gives ci 1 and si 1. When the chart is out
                    // of range or the name is absent, si is -1 and the signal keeps its current
                    // values.
                    int ci = sig.ChartIndex - 1;
                    int si = ci >= 0 && ci < record.ChartSignalNames.Length
                        ? record.ChartSignalNames[ci]?.IndexOf(sig.VariableName) ?? -1
                        : -1;
                    if (si >= 0)
                    {
                        sig.Scale = record.GetSignalScale(ci, si);
                        sig.Offset = record.GetSignalOffset(ci, si);
                    }
                }
            }
            finally
            {
                _isLoadingRecordTransform = false;
            }
        }

        /// <summary>신호의 현재 Scale/Offset을 DB에 기록한다 — 적용(touch-to-write).
        /// 신호 행 편집(OnRecordSignalPropertyChanged)과 Auto Zero 양쪽에서 호출된다</summary>
        private void PersistRecordSignalTransform(RtScopeSignal sig)
        {
            // Writes go to the record currently shown in the record view, not to a record passed
            // in by the caller.
            var record = _recordViewTarget;
            if (sig == null || record?.ChartSignalNames == null)
            {
                return;
            }

            int ci = sig.ChartIndex - 1;
            if (ci < 0 || ci >= record.ChartSignalNames.Length)
            {
                return;
            }

            int si = record.ChartSignalNames[ci]?.IndexOf(sig.VariableName) ?? -1;
            if (si < 0)
            {
                return;
            }

            // 차트 행이 SI 인덱스보다 짧게 저장돼 있어도 스냅샷에 값을 담도록 채운다
            if (!TrySetAt(record.ChartSignalScales, ci, si, sig.Scale, 1d))
            {
                return;
            }
            if (!TrySetAt(record.ChartSignalOffsets, ci, si, sig.Offset, 0d))
            {
                return;
            }

            try
            {
                // A database failure is only reported in the status text; the record's in-memory
                // lists already hold the new value.
                RtScopeRecordDbService.Instance.UpdateRecordSignalTransform(record, ci, si, sig.Scale, sig.Offset);
            }
            catch (Exception ex)
            {
                SetRtStatus("표시 변환 저장 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets lists[ci][si], creating a missing row and growing it with pad values up to index
        /// si. Returns false only when the array is null or ci is outside it.
        /// </summary>
        private static bool TrySetAt(System.Collections.Generic.List<double>[] lists, int ci, int si, double value, double pad)
        {
            if (lists == null || ci < 0 || ci >= lists.Length)
            {
                return false;
            }
            if (lists[ci] == null)
            {
                lists[ci] = new System.Collections.Generic.List<double>();
            }
            while (lists[ci].Count <= si)
            {
                lists[ci].Add(pad);
            }
            lists[ci][si] = value;
            return true;
        }

        // Auto Zero 기준.
        //  · Mean — 구간 평균을 0으로 옮긴다
        //  · MidRange — Peak-Peak 중앙(최소+최대)/2를 0으로 옮긴다. 위아래 치우침이 있는
        //    파형에서는 평균과 다르다
        //  · Reset — 원래 변환으로 되돌린다(Scale 1 / Offset 0)
        private enum AutoZeroBasis { Mean, MidRange, Reset }

        /// <summary>
        /// 계산된 기준(통계)으로 차트의 신호 표시 변환(Scale/Offset)을 설정한다.
        /// 값 = Scale * 원시 + Offset 이므로, 기준 B에 대해 Offset = -B * Scale로 0으로 옮긴다.
        /// Scale은 유지하고 Offset만 설정한다.
        /// </summary>
        /// <param name="basis">Mean이면 구간 평균, MidRange면 Peak-Peak 중앙, Reset이면 변환 해제</param>
        /// <param name="chartNumber">0이면 모든 차트, 그 외 해당 차트만</param>
        private void ApplyAutoZero(AutoZeroBasis basis, int chartNumber)
        {
            var record = _recordViewTarget;
            // Auto Zero needs per-signal statistics on the shown record; without them, or with no
            // signals, a message is shown and nothing changes.
            if (record?.Stats == null || RecordAllSignals.Count == 0)
            {
                DevExpress.Xpf.Core.DXMessageBox.Show("Auto Zero를 적용할 레코드가 없습니다. Records에서 레코드를 먼저 체크하세요.", "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            foreach (var sig in RecordAllSignals)
            {
                // chartNumber 0 selects every chart; otherwise it is compared with the 1-based
                // ChartIndex.
                if (chartNumber > 0 && sig.ChartIndex != chartNumber)
                {
                    continue;
                }
                // Reset needs no statistics, so it applies even to signals whose stats entry is
                // missing.
                if (basis == AutoZeroBasis.Reset)
                {
                    sig.Scale = 1;
                    sig.Offset = 0;
                    continue;
                }
                int ci = sig.ChartIndex - 1;
                int si = ci >= 0 && ci < (record.ChartSignalNames?.Length ?? 0)
                    ? record.ChartSignalNames[ci]?.IndexOf(sig.VariableName) ?? -1
                    : -1;
                if (si < 0)
                {
                    continue;
                }
                // Stat entries use 0-based chart and signal indices, unlike the 1-based ChartIndex
                // on the signal.
                var stat = record.Stats.FirstOrDefault(s => s.ChartIndex == ci && s.SignalIndex == si);
                if (stat == null)
                {
                    continue;
                }
                // Example: Min -2 and Max 6 give a MidRange baseline of 2; with Scale 0.5 the
                // Offset becomes -1, so raw 2 is shown as 0.5 × 2 - 1 = 0.
                double baseline = basis == AutoZeroBasis.MidRange
                    ? (stat.Min + stat.Max) / 2.0
                    : stat.Mean;
                // Only Offset is assigned; persisting and replotting happen through
                // OnRecordSignalPropertyChanged when the signal raises the change.
                sig.Offset = -baseline * sig.Scale;
            }
        }

        // Auto Zero 버튼 → 기준/대상 차트를 고르는 메뉴를 버튼 아래에 띄운다
        private void BtnRecordAutoZero_Click(object sender, RoutedEventArgs e)
        {
            // The menu is anchored below the clicked button and is rebuilt on each click, so its
            // chart entries follow the current charts.
            var menu = new ContextMenu
            {
                PlacementTarget = (UIElement)sender,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            menu.Items.Add(BuildAutoZeroMenu("구간 평균 기준", AutoZeroBasis.Mean, "각 신호의 전체 구간 평균을 0으로 옮깁니다."));
            menu.Items.Add(BuildAutoZeroMenu("Peak-Peak 중앙 기준", AutoZeroBasis.MidRange, "각 신호의 (최소+최대)/2를 0으로 옮깁니다. 위아래 치우침이 있는 파형에서 평균과 다릅니다."));
            menu.Items.Add(new Separator());
            menu.Items.Add(BuildAutoZeroMenu("변환 해제 (Scale 1 / Offset 0)", AutoZeroBasis.Reset, "고른 차트의 표시 변환을 원래대로 돌립니다."));
            menu.IsOpen = true;
        }

        // 차트가 하나면 바로 적용, 여럿이면 "모든 차트"와 차트별 하위 메뉴를 만든다
        private MenuItem BuildAutoZeroMenu(string header, AutoZeroBasis basis, string toolTip)
        {
            var item = new MenuItem { Header = header, ToolTip = toolTip };
            // With zero or one chart there is nothing to choose, so the item applies directly to
            // all charts.
            if (RecordChartViewModels.Count <= 1)
            {
                item.Click += (s, e) => ApplyAutoZero(basis, 0);
                return item;
            }

            var allCharts = new MenuItem { Header = "모든 차트" };
            allCharts.Click += (s, e) => ApplyAutoZero(basis, 0);
            item.Items.Add(allCharts);
            item.Items.Add(new Separator());

            // The chart number is copied into a per-iteration local so each click handler keeps
            // its own value. Charts without named signals get no entry, and hidden charts are
            // still listed.
            for (int i = 0; i < RecordChartViewModels.Count; i++)
            {
                var chart = RecordChartViewModels[i];
                int chartNumber = i + 1;
                var signalNames = chart.Signals
                    .Where(s => !string.IsNullOrWhiteSpace(s.VariableName))
                    .Select(s => s.VariableName)
                    .ToList();
                if (signalNames.Count == 0)
                {
                    continue;
                }

                var chartItem = new MenuItem { Header = chart.Title + "   (" + string.Join(", ", signalNames) + ")" };
                chartItem.Click += (s, e) => ApplyAutoZero(basis, chartNumber);
                item.Items.Add(chartItem);
            }
            return item;
        }

        // 차트 표시 선택 토글 버튼(차트 번호별)을 다시 만든다
        private void RebuildRecordChartPicker()
        {
            if (RecordChartPickPanel == null)
            {
                return;
            }
            // Handlers are removed from the old buttons before they are cleared, so they can't
            // keep calling OnRecordChartPickChanged.
            foreach (var old in RecordChartPickPanel.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>())
            {
                old.Checked -= OnRecordChartPickChanged;
                old.Unchecked -= OnRecordChartPickChanged;
            }
            RecordChartPickPanel.Children.Clear();
            // When the style resource isn't found, the null value leaves the buttons with the
            // default ToggleButton style.
            var onStyle = TryFindResource("ToggleOnStyle") as System.Windows.Style;
            for (int i = 0; i < RecordChartViewModels.Count; i++)
            {
                int number = i + 1;
                var button = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Width = 30,
                    Height = 24,
                    Margin = new System.Windows.Thickness(2, 0, 0, 0),
                    Style = onStyle,
                    Tag = number,
                    IsChecked = IsRecordChartShown(number),
                    ToolTip = RecordChartViewModels[i].Title + "을(를) 차트 영역에 표시할지 정합니다."
                };
                button.Checked += OnRecordChartPickChanged;
                button.Unchecked += OnRecordChartPickChanged;
                RecordChartPickPanel.Children.Add(button);
            }
            if (BtnRecordChartAll != null)
            {
                // Show-all only matters with more than one chart.
                BtnRecordChartAll.IsEnabled = RecordChartViewModels.Count > 1;
            }
        }

        private void OnRecordChartPickChanged(object sender, RoutedEventArgs e)
        {
            // Ignores the Checked event raised when the handler below re-checks a button.
            if (_suppressRecordChartPick)
            {
                return;
            }
            if (sender is System.Windows.Controls.Primitives.ToggleButton button
                && button.Tag is int chartNumber)
            {
                bool shown = button.IsChecked == true;
                // 모두 끄지는 못한다 — 마지막 하나는 다시 켠다
                if (!shown && _recordShownCharts.Count <= 1 && _recordShownCharts.Contains(chartNumber))
                {
                    _suppressRecordChartPick = true;
                    button.IsChecked = true;
                    _suppressRecordChartPick = false;
                    return;
                }
                if (shown)
                {
                    _recordShownCharts.Add(chartNumber);
                }
                else
                {
                    _recordShownCharts.Remove(chartNumber);
                }
                // Any toggle rebuilds all chart controls, and RebuildRecordChartGrid replots them
                // with auto-fit.
                RebuildRecordChartGrid();
            }
        }

        private void BtnRecordChartAll_Click(object sender, RoutedEventArgs e)
        {
            // Shows every chart again and rebuilds the buttons so their checked states match the
            // refilled set.
            ResetRecordShownCharts();
            RebuildRecordChartPicker();
            RebuildRecordChartGrid();
        }

        /// <summary>
        /// 차트 구조 상태(제목/신호 목록/색/선 두께/타입/Y축) 지문. 같으면 로드된 차트 컨트롤을
        /// 재사용해 재플롯만 한다(레코드 전환 시 차트 영역 전체 재구축을 막아 이동 지연을 줄임).
        /// </summary>
        private static string BuildRecordChartsSignature(RtMeasurementRecord record)
        {
            // The signature covers titles, names, colors, widths, types and Y axes but not
            // Scale/Offset or shown state, so two records differing only in transforms reuse the
            // charts. Charts are joined by '|', the title ends with '~', fields by ',', signals
            // end with ';', and null values append nothing.
            if (record?.ChartSignalNames == null)
            {
                return null;
            }
            var sb = new System.Text.StringBuilder();
            int chartCount = System.Math.Min(record.ChartSignalNames.Length, MaxCharts);
            for (int ci = 0; ci < chartCount; ci++)
            {
                if (ci > 0) sb.Append('|');
                sb.Append(ci < (record.ChartTitles?.Length ?? 0) ? record.ChartTitles[ci] : null).Append('~');
                var names = record.ChartSignalNames[ci] ?? new System.Collections.Generic.List<string>();
                var colors = ci < (record.ChartSignalColors?.Length ?? 0) ? record.ChartSignalColors[ci] : null;
                var widths = ci < (record.ChartSignalLineWidths?.Length ?? 0) ? record.ChartSignalLineWidths[ci] : null;
                var types = ci < (record.ChartSignalTypes?.Length ?? 0) ? record.ChartSignalTypes[ci] : null;
                var axes = ci < (record.ChartSignalYAxis?.Length ?? 0) ? record.ChartSignalYAxis[ci] : null;
                for (int si = 0; si < names.Count; si++)
                {
                    if (string.IsNullOrWhiteSpace(names[si]))
                    {
                        continue;
                    }
                    // Widths are formatted with the invariant culture so the same record yields
                    // the same string under any locale.
                    sb.Append(names[si]).Append(',')
                      .Append(colors != null && si < colors.Count ? colors[si] : null).Append(',')
                      .Append(widths != null && si < widths.Count ? widths[si].ToString(System.Globalization.CultureInfo.InvariantCulture) : null).Append(',')
                      .Append(types != null && si < types.Count ? types[si] : null).Append(',')
                      .Append(axes != null && si < axes.Count ? axes[si] : null).Append(';');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reuse also requires _recordChartsBuilt, which RebuildRecordChartGrid sets only after
        /// placing controls, so a grid that wasn't built forces a full rebuild next time.
        /// </summary>
        private bool CanReuseRecordCharts(string signature)
        {
            return signature != null
                && signature == _recordChartsSignature
                && _recordChartsBuilt;
        }

        private void RebuildRecordChartGrid()
        {
            OnPropertyChanged(nameof(ActiveReadoutChart));
            // Cleared first so that any early return below, for a missing grid or no visible
            // charts, leaves the charts marked as not built.
            _recordChartsBuilt = false;
            if (RecordChartGrid == null)
            {
                return;
            }
            RecordChartGrid.Children.Clear();
            RecordChartGrid.RowDefinitions.Clear();
            RecordChartGrid.ColumnDefinitions.Clear();
            _recLayer.Clear();
            // The old controls are discarded with the grid children, so each view model's
            // PlotControl is cleared.
            foreach (var vm in RecordChartViewModels)
            {
                vm.PlotControl = null;
            }

            // 선택된 차트만 그린다 — 격자/위치는 표시 대상 기준으로 다시 계산돼
            // 남은 차트가 자리를 채운다
            var visible = RecordChartViewModels.Where((vm, i) => IsRecordChartShown(i + 1)).ToList();
            int count = visible.Count;
            if (count == 0)
            {
                return;
            }

            // Cells are placed by position among the visible charts: with charts 1 and 3 of 3
            // shown, count is 2 and chart 3 takes the second cell.
            int cols = BuildChartGridScaffold(RecordChartGrid, count);
            for (int ci = 0; ci < count; ci++)
            {
                PlaceChartCell(RecordChartGrid, BuildRecordChartCell(visible[ci]), ci, count, cols);
            }

            _recordChartsBuilt = true;
            PlotRecordChart(true);
            // X축 Lock이 켜진 상태면 새로 만든 차트 컨트롤들에도 Lock을 건다
            if (IsTimeAxisLinked)
            {
                // Linking is applied to every record chart view model, hidden ones included.
                ApplyTimeAxisLinkState(RecordChartViewModels);
            }
        }
    }
}
