/*
 * Keeps the record-view candidate list and highlighted record in step with the visible measurement
 * records, and redraws every live chart from stored record data so that only the highlighted
 * record gets legend entries and signal styles. Signal collections and signal properties are
 * watched so that adding, moving or restyling a signal updates the flat signal grid, the channel
 * numbers and the plots. Cursors and a hover crosshair are driven on two canvas layers, live and
 * record: a cursor dragged on one chart is copied to every chart of its layer, and can move
 * DataView focus to the row at the cursor time. Stale pins are dropped in
 * RefreshPrimaryRecordCandidates, so it must run before GetHighlightedRecord is trusted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WPF;
using JalviNor.Controller;
using JalviNor.RtScope.ViewModels;
using AxisLine = ScottPlot.Plottables.AxisLine;
using Signal = ScottPlot.Plottables.Signal;
using SignalXY = ScottPlot.Plottables.SignalXY;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeView
    {
        #region Record View Primary Records

        /// <summary>
        /// Rebuilds PrimaryRecordCandidates in place so it holds the visible records newest first.
        /// It uses removals, inserts and moves instead of clearing, so entries that stay keep their
        /// identity.
        /// </summary>
        private void RefreshPrimaryRecordCandidates()
        {
            // 핀이 더는 쓸 수 없는 기록을 가리키면 놓아 준다.
            if (_pinnedRecord != null && !IsPinnedRecordUsable)
                _pinnedRecord = null;

            // Target order is newest first. OrderByDescending is stable, so records with equal
            // RecordedAt keep their MeasurementRecords order.
            var visibleRecords = MeasurementRecords
                .Where(r => r.IsVisible)
                .OrderByDescending(r => r.RecordedAt)
                .ToList();

            // The flag stays raised while the collection is edited and is lowered in finally, so
            // an exception mid-edit cannot leave it set.
            _refreshingPrimaryCandidates = true;
            try
            {
                // Walks backwards so that RemoveAt does not shift the entries still to be checked.
                for (var i = PrimaryRecordCandidates.Count - 1; i >= 0; i--)
                {
                    if (!visibleRecords.Contains(PrimaryRecordCandidates[i]))
                        PrimaryRecordCandidates.RemoveAt(i);
                }

                // After the removals every remaining candidate is visible, so placing
                // visibleRecords[i] at index i yields the target order. Example: candidates [A, B]
                // and visible [C, B, A]: i=0 inserts C giving [C, A, B], i=1 moves B from 2 to 1
                // giving [C, B, A], and i=2 finds A already in place.
                for (var i = 0; i < visibleRecords.Count; i++)
                {
                    var existingIndex = PrimaryRecordCandidates.IndexOf(visibleRecords[i]);
                    if (existingIndex < 0)
                        PrimaryRecordCandidates.Insert(i, visibleRecords[i]);
                    else if (existingIndex != i)
                        PrimaryRecordCandidates.Move(existingIndex, i);
                }
            }
            finally
            {
                _refreshingPrimaryCandidates = false;
            }

            // Read only after the pin check above, so a pin that was just dropped falls back to
            // the newest visible record. PrimaryRecord is raised even when the value did not
            // change.
            _primaryRecord = GetHighlightedRecord();
            OnPropertyChanged(nameof(PrimaryRecord));
        }

        /// <summary>
        /// The pinned record wins while it is usable. Otherwise the newest visible record is used,
        /// or null when no record is visible.
        /// </summary>
        private RtMeasurementRecord? GetHighlightedRecord()
            => IsPinnedRecordUsable
                ? _pinnedRecord
                : MeasurementRecords.Where(r => r.IsVisible).OrderByDescending(r => r.RecordedAt).FirstOrDefault();

        // 대표값을 다시 계산해 붙잡고(후보 목록도 함께), 차트를 그 대표값으로 다시 그린다.
        private void RefreshRecordSignalsView(bool autoFit)
        {
            // Must come first, because it clears an unusable pin before the highlighted record is
            // read for the rebuild.
            RefreshPrimaryRecordCandidates();
            RebuildRecordChartsFor(GetHighlightedRecord(), autoFit);
        }

        #endregion

        // 라이브 채널 목록 소속 차트들의 신호 그룹 키 — 그룹의 차트 + 신호 순서로 묶음을 식별한다.
        private string GetLiveGroupKey()
        {
            // Example: two charts with signals "a", "b" and "c" give "Ch1: a,b | Ch2: c". Blank
            // variable names are skipped, so a chart with none yields "Ch2: ".
            if (ChartViewModels.Count == 0)
                return "(설정 없음)";

            return string.Join(" | ", ChartViewModels.Select((vm, i) =>
            {
                var names = vm.Signals
                    .Where(s => !string.IsNullOrWhiteSpace(s.VariableName))
                    .Select(s => s.VariableName);
                return $"Ch{i + 1}: {string.Join(",", names)}";
            }));
        }

        // 표시 중인 모든 측정 기록을 차트마다 다시 그린다 — 강조 기록만 범례·스타일을 갖고, 나머지는 흐리게 그린다.
        private void PlotAllRecords(bool autoFit = true)
        {
            // Read once so every chart compares against the same record.
            var highlighted = GetHighlightedRecord();

            for (var chartIndex = 0; chartIndex < ChartViewModels.Count; chartIndex++)
            {
                var vm = ChartViewModels[chartIndex];
                // Charts without a plot control are skipped here but still get cursor values and
                // stats in the last loop.
                if (vm.PlotControl == null)
                    continue;

                // Clear also drops the cursor lines and the crosshair, which is why both are
                // created again after the records are drawn.
                vm.PlotControl.Plot.Clear();

                // Looks up this chart's signals by variable name. When a name appears more than
                // once, the first signal is used.
                var signalsByName = ChartViewModels[chartIndex].Signals
                    .Where(s => !string.IsNullOrWhiteSpace(s.VariableName))
                    .GroupBy(s => s.VariableName)
                    .ToDictionary(g => g.Key, g => g.First());
                // Collects names already shown in the legend so each name appears at most once for
                // the highlighted record.
                var legendNames = new HashSet<string>();

                foreach (var record in MeasurementRecords.Where(r => r.IsVisible))
                {
                    // Records that hold no data for this chart index are skipped, so older records
                    // with fewer charts still draw on the charts they have.
                    if (record.ChartSignalData == null || chartIndex >= record.ChartSignalData.Length
                        || record.ChartSignalData[chartIndex] == null)
                        continue;

                    var isHighlighted = ReferenceEquals(record, highlighted);
                    var chartData = record.ChartSignalData[chartIndex];

                    for (var signalIndex = 0; signalIndex < chartData.Count; signalIndex++)
                    {
                        var data = chartData[signalIndex];
                        if (data == null || data.Length == 0)
                            continue;

                        // Takes the name from the list that parallels the data lists. It is null
                        // when that list is missing or shorter than the data.
                        var name = record.ChartSignalNames != null && chartIndex < record.ChartSignalNames.Length
                            && record.ChartSignalNames[chartIndex] != null && signalIndex < record.ChartSignalNames[chartIndex].Count
                            ? record.ChartSignalNames[chartIndex][signalIndex]
                            : null;

                        // 꺼진 신호는 그리지 않는다.
                        RtScopeSignal? signal = null;
                        // A name with no matching signal in this chart is still drawn, with signal
                        // left null. Only a matching signal that is switched off is skipped.
                        if (name != null && signalsByName.TryGetValue(name, out signal) && !signal.IsActive)
                            continue;

                        // PeriodMs becomes seconds per sample. For example, 10 ms gives 0.01, so
                        // sample 250 is plotted at 2.5 s.
                        var period = record.PeriodMs / 1000.0;
                        var plottable = vm.PlotControl.Plot.Add.Signal(data, period);

                        // Without a matching signal, the axis comes from what the record stored
                        // for this slot.
                        var yAxisName = signal != null ? signal.YAxis : GetRecordSignalYAxis(record, chartIndex, signalIndex);
                        if (yAxisName == "Y-Right")
                            plottable.Axes.YAxis = GetOrCreateYRAxis(_liveLayer, vm);

                        // Unnamed data falls back to a 1-based label such as "Ch2".
                        var legendText = name ?? $"Ch{signalIndex + 1}";
                        if (isHighlighted)
                        {
                            // HashSet.Add returns false for a repeated name, so later duplicates
                            // get empty legend text.
                            plottable.LegendText = legendNames.Add(legendText) ? legendText : "";
                            if (signal != null)
                                ApplySignalStyle(plottable, signal);
                        }
                        else
                        {
                            // Non-highlighted records never appear in the legend and always use
                            // the dimmed colour and width, whatever the signal style.
                            plottable.LegendText = "";
                            plottable.Color = ScopeVisuals.DimmedSignal;
                            plottable.LineWidth = ScopeVisuals.DimmedLineWidth;
                        }
                    }
                }

                vm.PlotControl.Plot.Legend.IsVisible = GlobalSettings.IsSignalLabelVisible;
                CreateCursorLines(_liveLayer, vm);
                CreateHoverCrossLine(_liveLayer, vm, GlobalSettings.CursorLabelBold);
                // Callers pass false for style-only changes, so the user's zoom is kept.
                if (autoFit)
                    vm.PlotControl.Plot.Axes.AutoScale();
                ScopeVisuals.ClearUnusedRightAxis(vm.PlotControl.Plot);
                vm.PlotControl.Refresh();
            }

            // Runs after every chart is drawn, so cursor values and stats read the new plottables.
            foreach (var vm in ChartViewModels)
            {
                UpdateCursorValues(vm);
                UpdateSignalStats(vm);
            }
        }

        #region 신호·차트 관리

        /// <summary>
        /// Every signal already in the chart is hooked here. Later additions are hooked in
        /// OnSignalsCollectionChanged.
        /// </summary>
        private void SubscribeToSignals(RtScopeViewModel vm)
        {
            vm.Signals.CollectionChanged += OnSignalsCollectionChanged;
            // Title이 바뀌어도 차트 순서는 그대로이니 그리드 재생성 없이 갱신만 한다.
            vm.PropertyChanged += OnChartVmPropertyChanged;
            foreach (var s in vm.Signals)
                s.PropertyChanged += OnSignalPropertyChanged;
        }

        private void OnSignalsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset carries no item lists, so AllSignals is rebuilt from every chart.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                RebuildAllSignals();
            }
            else
            {
                // New signals are appended at the end of AllSignals, not at their chart's
                // position. The Contains check keeps a signal from being listed twice.
                if (e.NewItems != null)
                    foreach (RtScopeSignal s in e.NewItems)
                    {
                        s.PropertyChanged += OnSignalPropertyChanged;
                        if (!AllSignals.Contains(s)) AllSignals.Add(s);
                    }
                if (e.OldItems != null)
                    foreach (RtScopeSignal s in e.OldItems)
                    {
                        s.PropertyChanged -= OnSignalPropertyChanged;
                        AllSignals.Remove(s);
                    }
            }
            // Runs after every kind of change, so ChannelIndex always follows the current
            // AllSignals order.
            RenumberChannels();               // 채널 순서 = 차트 순서
            ExpandSignalGridGroups();         // 신호 목록 그룹은 항상 펼쳐진 상태로 유지
            UpdateRecordCheckability();
        }

        /// <summary>ChartViewModels 소속 신호로 AllSignals(DataView 그리드 소스)를 다시 구성한다.</summary>
        private void RebuildAllSignals()
        {
            // Result order is chart order first, then signal order within each chart.
            AllSignals.Clear();
            foreach (var vm in ChartViewModels)
                foreach (var s in vm.Signals)
                    AllSignals.Add(s);
        }

        // 전체 채널 표시 번호를 AllSignals 순서대로 1부터 다시 매긴다.
        private void RenumberChannels()
        {
            // Numbers start at 1. For example, three signals get 1, 2 and 3.
            for (var i = 0; i < AllSignals.Count; i++)
                AllSignals[i].ChannelIndex = i + 1;
        }

        // 신호 목록 그룹 펼침을 한 곳에서 처리한다.
        private void ExpandSignalGridGroups() => RtSignalGrid?.ExpandAllGroups();
        /// <summary>
        /// Expands the groups once the grid has loaded, since it may be null before then.
        /// </summary>
        private void RtSignalGrid_Loaded(object sender, RoutedEventArgs e) => ExpandSignalGridGroups();

        /// <summary>
        /// ChartIndex is a 1-based chart number, so the header shows that chart's title.
        /// Out-of-range numbers keep the default group text.
        /// </summary>
        private void RtSignalGrid_CustomGroupDisplayText(object sender, CustomGroupDisplayTextEventArgs e)
        {
            if (e.Column?.FieldName == nameof(RtScopeSignal.ChartIndex) && e.Value is int chartNumber)
            {
                var index = chartNumber - 1;
                if (index >= 0 && index < ChartViewModels.Count)
                    e.DisplayText = ChartViewModels[index].Title;
            }
        }

        // 신호 목록에서 고른 신호의 차트가 다음 신호 추가 대상이 된다.
        private void RtSignalGrid_CurrentItemChanged(object sender, DevExpress.Xpf.Grid.CurrentItemChangedEventArgs e)
        {
            // Stores the 1-based chart number that the signal reports.
            if (e.NewItem is RtScopeSignal signal)
                AddSignalTargetChart = signal.ChartIndex;
        }

        private void OnSignalPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not RtScopeSignal sig) return;

            // A ChartIndex edit moves the signal to that chart, unless _renumberingChartIndices is
            // set, so bulk renumbering causes no moves. Either way, nothing more is done for this
            // property.
            if (e.PropertyName == nameof(RtScopeSignal.ChartIndex))
            {
                if (!_renumberingChartIndices)
                    MoveSignalToChart(sig, sig.ChartIndex);
                return;
            }

            // 차트에 속하지 않은 신호의 변경은 무시한다.
            if (!ChartViewModels.Any(v => v.Signals.Contains(sig))) return;

            // Only the listed properties trigger a redraw. "ColorHex" and "LineWidth" are matched
            // as plain strings. Redraws keep the current zoom.
            switch (e.PropertyName)
            {
                // A name change can alter which recorded data matches the signal, so record
                // checkability and the toolbar state are refreshed as well.
                case nameof(RtScopeSignal.VariableName):
                    UpdateRecordCheckability();
                    UpdateToolbarConnectionState();
                    PlotAllRecords(autoFit: false);
                    break;
                case nameof(RtScopeSignal.IsActive):
                case "ColorHex":
                case "LineWidth":
                case nameof(RtScopeSignal.YAxis):
                    PlotAllRecords(autoFit: false);
                    break;
            }
        }

        /// <summary>
        /// Takes a 1-based chart number. For example, 3 with only two charts is out of range and
        /// does nothing. Removing and adding raise CollectionChanged on both charts, which moves
        /// the signal to the end of AllSignals and renumbers channels.
        /// </summary>
        private void MoveSignalToChart(RtScopeSignal signal, int targetChartNumber)
        {
            var targetIndex = targetChartNumber - 1;
            if (targetIndex < 0 || targetIndex >= ChartViewModels.Count) return;

            var target = ChartViewModels[targetIndex];
            var source = ChartViewModels.FirstOrDefault(v => v.Signals.Contains(signal));
            if (source == null || ReferenceEquals(source, target)) return;

            source.Signals.Remove(signal);
            target.Signals.Add(signal);

            // 신호가 모두 빠진 차트는 지운다(차트가 하나뿐이면 남긴다).
            if (source.Signals.Count == 0 && ChartViewModels.Count > 1)
            {
                // Returns right after removing the chart and does not redraw here.
                RemoveChart(source);
                return;
            }

            PlotAllRecords(autoFit: true);
        }
        #endregion

        #region 커서·호버 크로스라인

        private void PlotMouseDown(RtScopeCanvasLayer layer, RtScopeViewModel vm, WpfPlot plot, MouseButtonEventArgs e)
        {
            // Without cursors, a mouse press is left to the plot control.
            if (!IsCursorOn) return;

            // The event is marked handled only when the press starts a cursor drag.
            if (layer.CursorOf(vm).TryBeginDrag(plot, e.GetPosition(plot)))
                e.Handled = true;
        }

        private void PlotMouseMove(RtScopeCanvasLayer layer, RtScopeViewModel vm, WpfPlot plot, MouseEventArgs e)
        {
            var position = e.GetPosition(plot);

            // A cursor drag takes priority. It syncs the other charts, hides the hover crosshair
            // and returns, so no hover update runs during a drag.
            if (IsCursorOn)
            {
                var cursor = layer.CursorOf(vm);
                if (cursor.TryDrag(plot, position, out var timeSec))
                {
                    SyncCursorDrag(layer, vm);
                    SyncDataViewToCursorTime(timeSec);
                    HideHoverCrossLine(layer, vm);
                    plot.Refresh();
                    e.Handled = true;
                    return;
                }
                // Reached only when no drag is in progress, to update cursor hover feedback.
                cursor.UpdateHoverCursor(plot, position);
            }

            if (IsHoverCrossLineOn)
                UpdateHoverCrossLine(layer, vm, plot, position);
        }

        /// <summary>
        /// Ends any drag even if cursors were switched off meanwhile.
        /// </summary>
        private void PlotMouseUp(RtScopeCanvasLayer layer, RtScopeViewModel vm, WpfPlot plot)
            => layer.CursorOf(vm).EndDrag(plot);

        private void CreateCursorLines(RtScopeCanvasLayer layer, RtScopeViewModel vm)
        {
            var cursor = layer.CursorOf(vm);
            // Discarded first so that repeated calls do not stack cursor lines. When cursors are
            // off, none are left on the chart.
            cursor.Discard();
            if (!IsCursorOn) return;

            // Positions come from R1 and R2, so the cursors survive a redraw.
            cursor.Create(vm.PlotControl, vm.R1, vm.R2, GlobalSettings.CursorLineWidth,
                ScopeVisuals.ToLinePattern(GlobalSettings.CursorStyle), GlobalSettings.CursorLabelBold);
            UpdateCursorLineLabels(layer, vm);
        }

        // 한 차트에서 끈 커서 위치를 같은 레이어의 모든 차트에 맞춘다.
        private void SyncCursorDrag(RtScopeCanvasLayer layer, RtScopeViewModel vm)
        {
            // Nothing is copied when the dragged chart has no cursor lines yet.
            var cursor = layer.CursorOf(vm);
            if (!cursor.IsCreated) return;

            var positionA = cursor.PositionA;
            var positionB = cursor.PositionB;
            // R1 and R2 are written on every chart of the layer. The dragged chart is not moved
            // again or refreshed here, because its own cursor is already there and the mouse
            // handler refreshes it.
            foreach (var chart in ChartsOf(layer))
            {
                chart.R1 = positionA;
                chart.R2 = positionB;
                if (!ReferenceEquals(chart, vm))
                    layer.CursorOf(chart).MoveTo(positionA, positionB);
                UpdateCursorValuesOn(layer, chart);
                UpdateCursorLineLabels(layer, chart);
                if (!ReferenceEquals(chart, vm))
                    chart.PlotControl?.Refresh();
            }
        }

        /// <summary>
        /// Example: 3 decimal places give format "F3".
        /// </summary>
        private void UpdateCursorLineLabels(RtScopeCanvasLayer layer, RtScopeViewModel vm)
            => layer.CursorOf(vm).SetLabels(vm.R1, vm.R2, "F" + GlobalSettings.CursorTimeDecimalPlaces);

        /// <summary>
        /// Any layer other than _recLayer is treated as the live layer.
        /// </summary>
        private IList<RtScopeViewModel> ChartsOf(RtScopeCanvasLayer layer)
        {
            if (ReferenceEquals(layer, _recLayer))
                return RecordChartViewModels;
            return ChartViewModels;
        }

        /// <summary>
        /// The record layer hovers over _recordViewTarget, and the live layer over the highlighted
        /// record.
        /// </summary>
        private RtMeasurementRecord? HoverRecordOf(RtScopeCanvasLayer layer)
            => ReferenceEquals(layer, _recLayer) ? _recordViewTarget : GetHighlightedRecord();

        private void UpdateCursorValuesOn(RtScopeCanvasLayer layer, RtScopeViewModel vm)
        {
            if (ReferenceEquals(layer, _recLayer))
            {
                UpdateRecordCursorValues(vm);
                return;
            }
            UpdateCursorValues(vm);
        }

        private static void CreateHoverCrossLine(RtScopeCanvasLayer layer, RtScopeViewModel vm, bool labelBold)
        {
            // Starts hidden at the origin. UpdateHoverCrossLine moves and shows it.
            var crosshair = vm.PlotControl.Plot.Add.Crosshair(0, 0);
            crosshair.IsVisible = false;
            crosshair.MarkerShape = MarkerShape.OpenCircle;
            crosshair.MarkerSize = 12f;
            crosshair.LineWidth = 1f;
            crosshair.LinePattern = LinePattern.Dotted;
            crosshair.HorizontalLine.ExcludeFromLegend = true;
            crosshair.VerticalLine.ExcludeFromLegend = true;
            crosshair.FontBold = labelBold;

            var label = vm.PlotControl.Plot.Add.Text("", 0, 0);
            label.IsVisible = false;
            label.LabelBold = true;
            label.OffsetX = 8f;
            label.OffsetY = -8f;

            // Indexer assignment replaces the entries from the previous redraw, whose plottables
            // Clear already removed.
            layer.HoverCrosshairs[vm] = crosshair;
            layer.HoverLabels[vm] = label;
        }

        // 마우스 위치의 시간에서 세로로 가장 가까운 신호 샘플에 크로스라인과 이름표를 붙인다.
        private void UpdateHoverCrossLine(RtScopeCanvasLayer layer, RtScopeViewModel vm, WpfPlot plot, System.Windows.Point mousePos)
        {
            // Nothing happens until CreateHoverCrossLine has run for this chart.
            if (!layer.HoverCrosshairs.TryGetValue(vm, out var crosshair) || !layer.HoverLabels.TryGetValue(vm, out var label))
                return;

            var record = HoverRecordOf(layer);
            var chartIndex = ChartsOf(layer).IndexOf(vm);
            // Requires both the data list and the parallel name list for this chart.
            var hasData = chartIndex >= 0
                && record?.ChartSignalData != null && chartIndex < record.ChartSignalData.Length
                && record.ChartSignalData[chartIndex] != null
                && record.ChartSignalNames != null && chartIndex < record.ChartSignalNames.Length
                && record.ChartSignalNames[chartIndex] != null;

            if (!hasData)
            {
                // Skips the refresh when nothing is visible, so moving over empty charts does not
                // redraw.
                if (!crosshair.IsVisible && !label.IsVisible) return;
                crosshair.IsVisible = false;
                label.IsVisible = false;
                plot.Refresh();
                return;
            }

            var names = record!.ChartSignalNames[chartIndex];
            var chartData = record.ChartSignalData[chartIndex];
            var period = record.PeriodMs / 1000.0;
            // Converts the mouse pixel to the time axis in seconds.
            var mouseX = plot.Plot.GetCoordinates(new Pixel((float)mousePos.X, (float)mousePos.Y)).X;

            RtScopeSignal? nearest = null;
            double nearestValue = 0;
            double nearestTime = mouseX;
            IYAxis? nearestAxis = null;
            // Distance is measured vertically in pixels, so signals on the left and right axes
            // compare on one scale.
            var nearestDistance = float.MaxValue;

            foreach (var signal in vm.Signals)
            {
                if (!signal.IsActive || string.IsNullOrWhiteSpace(signal.VariableName)) continue;

                // Matches by variable name. If a name repeats, the first slot is used.
                var dataIndex = names.IndexOf(signal.VariableName);
                if (dataIndex < 0 || dataIndex >= chartData.Count) continue;

                var data = chartData[dataIndex];
                if (data == null || data.Length == 0) continue;

                // A negative index from SnapToSampleIndex is skipped.
                var sampleIndex = SnapToSampleIndex(data, period, mouseX);
                if (sampleIndex < 0) continue;

                var value = data[sampleIndex];
                // Time is snapped to the sample. For example, sample 250 at 0.01 s is at 2.5 s.
                var time = sampleIndex * period;
                IYAxis yAxis = signal.YAxis == "Y-Right" ? GetOrCreateYRAxis(layer, vm) : plot.Plot.Axes.Left;
                var distance = Math.Abs(plot.Plot.GetPixel(new Coordinates(time, value), plot.Plot.Axes.Bottom, yAxis).Y - (float)mousePos.Y);
                // Strict less-than means that on a tie, the earlier signal in vm.Signals wins.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = signal;
                    nearestValue = value;
                    nearestTime = time;
                    nearestAxis = yAxis;
                }
            }

            // Every candidate was off, unnamed, absent from the record or unmatched.
            if (nearest == null)
            {
                crosshair.IsVisible = false;
                label.IsVisible = false;
                plot.Refresh();
                return;
            }

            var color = ScopeVisuals.ToScottColor(nearest.MediaColor);
            // Integer signals show no decimals, so 12 prints as "12". Other signals use the
            // configured places.
            var valueDecimals = nearest.VariableType == "Integer" ? 0 : GlobalSettings.CursorValueDecimalPlaces;
            // Gives the crosshair and label the nearest signal's Y axis, so a right-axis value
            // sits where its line is drawn.
            var axes = new ScottPlot.Axes { XAxis = plot.Plot.Axes.Bottom, YAxis = nearestAxis };

            crosshair.IsVisible = true;
            crosshair.Axes = axes;
            crosshair.Position = new Coordinates(nearestTime, nearestValue);
            crosshair.LineColor = color;
            crosshair.MarkerFillColor = color;
            crosshair.MarkerLineColor = color;
            // InvariantCulture keeps '.' as the decimal separator whatever the system locale.
            crosshair.HorizontalLine.LabelText = nearestValue.ToString("F" + valueDecimals, CultureInfo.InvariantCulture);
            crosshair.HorizontalLine.LabelBackgroundColor = color;
            crosshair.HorizontalLine.LabelFontColor = ScottPlot.Colors.White;
            crosshair.VerticalLine.LabelText = nearestTime.ToString("F" + GlobalSettings.CursorTimeDecimalPlaces, CultureInfo.InvariantCulture);
            crosshair.VerticalLine.LabelBackgroundColor = color;
            crosshair.VerticalLine.LabelFontColor = ScottPlot.Colors.White;

            label.IsVisible = true;
            label.Axes = axes;
            label.Location = crosshair.Position;
            label.LabelText = nearest.VariableName;
            label.LabelFontColor = color;

            plot.Refresh();
        }

        /// <summary>
        /// Only hides the crosshair and label. Callers refresh the plot.
        /// </summary>
        private static void HideHoverCrossLine(RtScopeCanvasLayer layer, RtScopeViewModel vm)
        {
            if (layer.HoverCrosshairs.TryGetValue(vm, out var crosshair))
                crosshair.IsVisible = false;
            if (layer.HoverLabels.TryGetValue(vm, out var label))
                label.IsVisible = false;
        }

        private void HideAllHoverCrossLines()
        {
            // Covers both layers, each with its own chart list.
            foreach (var layer in new[] { _liveLayer, _recLayer })
            {
                foreach (var vm in ChartsOf(layer))
                {
                    HideHoverCrossLine(layer, vm);
                    vm.PlotControl?.Refresh();
                }
            }
        }

        private void OnChartVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Title이 바뀌면 그룹 헤더가 다시 그려지도록 그리드를 새로 고침한다.
            if (e.PropertyName == nameof(RtScopeViewModel.Title))
                RtSignalGrid?.RefreshData();
        }

        // 커서 시간에 해당하는 행으로 DataView 포커스를 옮긴다.
        private void SyncDataViewToCursorTime(double timeSec)
        {
            // Does nothing unless cursor time sync is on.
            if (!IsCursorTimeSyncOn) return;

            // Uses the first record marked for the DataView, if there is one.
            var record = MeasurementRecords.FirstOrDefault(r => r.IsSelectedForDataView);
            if (record == null) return;

            var period = record.PeriodMs / 1000.0;
            var sampleCount = record.TimeTicks?.Length ?? 0;
            // Guards against a zero period and against records with no time ticks.
            if (period <= 0 || sampleCount == 0) return;

            // Rounds to the nearest sample, then clamps the result. Example: 1.234 s at 0.01 s
            // gives 123.4, which rounds to row 123. A negative time gives row 0, and a time past
            // the end gives the last row.
            var rowIndex = (int)Math.Round(timeSec / period);
            rowIndex = Math.Max(0, Math.Min(sampleCount - 1, rowIndex));
            FocusedDataRowIndex = rowIndex;
        }
        #endregion
    }
}
