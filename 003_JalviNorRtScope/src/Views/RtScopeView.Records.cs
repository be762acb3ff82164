/*
 * Builds and runs the record-review half of the scope view. It creates the per-chart cells (a
 * title, AutoFit and cursor-centering buttons, and a plot) and redraws saved measurement records
 * onto those plots. It also fills the cursor and min/max readouts and handles the records grid:
 * group captions, context-menu rename and delete, checkbox rules, DB-synced deletion and CSV
 * export. Each record's PropertyChanged is hooked as records enter or leave the collection, so
 * checkbox toggles flow through OnRecordPropertyChanged into a replot. The record held in
 * _recordViewTarget is drawn with its signal styles and legend, and the other visible records are
 * dimmed. The context-menu handler stores a group row handle that a menu click consumes exactly
 * once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using Microsoft.Win32;
using ScottPlot;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using WpfPlot = ScottPlot.WPF.WpfPlot;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace JalviNor.RtScope.Views
{
    public partial class RtScopeView : UserControl, INotifyPropertyChanged, IScopeMeasurementRunner
	{
        /// <summary>
        /// Lays the cell out as a title in column 0 of row 0 beside two auto-width buttons, with
        /// the plot in row 1 spanning all three columns. Mouse events go to the shared plot
        /// handlers with _recLayer, so cursor and hover state are kept in the record layer.
        /// </summary>
        private Grid BuildRecordChartCell(RtScopeViewModel vm)
        {
            var grid = new Grid { Margin = new Thickness(1), DataContext = vm };

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleTb = new TextBlock
            {
                Text = vm.Title,
                FontWeight = FontWeights.Bold,
                FontSize = 20,
                Margin = new Thickness(2, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(titleTb, 0); Grid.SetColumn(titleTb, 0);
            grid.Children.Add(titleTb);

            var btnAuto = new SimpleButton
            {
                Content = "AutoFit",
                FontSize = 12,
                Width = 65,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 2, 0),
                ToolTip = "이 차트만 AutoFit"
            };
            // Rescales only this chart's axes to its own data and leaves the other record charts
            // untouched.
            btnAuto.Click += (s, e) =>
            {
                if (vm.PlotControl == null) return;
                vm.PlotControl.Plot.Axes.AutoScale();
                vm.PlotControl.Refresh();
            };
            Grid.SetRow(btnAuto, 0); Grid.SetColumn(btnAuto, 1);
            grid.Children.Add(btnAuto);

            var btnCenter = new SimpleButton
            {
                Content = "Cursor Center",
                FontSize = 12,
                Width = 90,
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(0, 0, 2, 0),
                ToolTip = "Cursor A/B를 이 차트의 현재 보이는 영역 중앙으로 옮깁니다(A-B 간격 유지)."
                        + " Cursor가 꺼져 있으면 함께 켜집니다."
            };
            // Cursor moves are applied to _recLayer for this chart's view model.
            btnCenter.Click += (s, e) => CenterCursorOnChart(_recLayer, vm);
            Grid.SetRow(btnCenter, 0); Grid.SetColumn(btnCenter, 2);
            grid.Children.Add(btnCenter);

            var plot = new WpfPlot();
            Grid.SetRow(plot, 1); Grid.SetColumn(plot, 0); Grid.SetColumnSpan(plot, 3);
            grid.Children.Add(plot);
            // PlotRecordChart skips any view model whose PlotControl is still null, so a chart
            // draws nothing until its cell has been built here.
            vm.PlotControl = plot;

            plot.MouseDown += (s, e) => PlotMouseDown(_recLayer, vm, plot, e);
            plot.MouseMove += (s, e) => PlotMouseMove(_recLayer, vm, plot, e);
            plot.MouseUp += (s, e) => PlotMouseUp(_recLayer, vm, plot);
            // Leaving the plot hides the hover cross line, and an explicit Refresh is needed for
            // the change to show.
            plot.MouseLeave += (s, e) =>
            {
                HideHoverCrossLine(_recLayer, vm);
                plot.Refresh();
            };

            // The current theme is applied at creation, so a new cell matches the charts built
            // before it.
            ScopeVisuals.ApplyThemeToPlot(plot, _currentTheme);

            return grid;
        }

        /// <summary>
        /// For each chart index ch, clears the plot and redraws slot ch of every visible record,
        /// then refreshes the readouts for all charts. Passing autoFit as false keeps the user's
        /// current axis limits.
        /// </summary>
        private void PlotRecordChart(bool autoFit)
        {
            var rec = _recordViewTarget;

            for (int ch = 0; ch < RecordChartViewModels.Count; ch++)
            {
                var vm = RecordChartViewModels[ch];
                if (vm.PlotControl == null) continue;
                vm.PlotControl.Plot.Clear();

                // Maps variable names to this chart's signal slots, leaving out blank names. When
                // two slots share a name, the first one supplies the IsActive flag and the style.
                var chSignalByName = vm.Signals
                                       .Where(s => !string.IsNullOrWhiteSpace(s.VariableName))
                                       .GroupBy(s => s.VariableName)
                                       .ToDictionary(g => g.Key, g => g.First());

                // Only the selected record sets legend text, and this set lets a repeated variable
                // name show up once in the legend.
                var legendNamesUsed = new HashSet<string>();
                foreach (var r in MeasurementRecords.Where(r => r.IsVisible))
                {
                    // Records that hold fewer chart slots than there are charts, or a null slot,
                    // add nothing to this chart.
                    if (r.ChartSignalData == null || ch >= r.ChartSignalData.Length) continue;
                    if (r.ChartSignalData[ch] == null) continue;
                    bool isSelected = (r == rec);

                    var channels = r.ChartSignalData[ch];
                    // Names may be missing or shorter than the data list, and unnamed channels
                    // fall back to the label Ch{i+1}.
                    var names = ch < (r.ChartSignalNames?.Length ?? 0) ? r.ChartSignalNames[ch] : null;
                    // Converts PeriodMs to seconds per sample. For example, PeriodMs 10 gives dt
                    // 0.01, so sample 250 plots at x = 2.5 s.
                    double dt = r.PeriodMs / 1000.0;

                    for (int i = 0; i < channels.Count; i++)
                    {
                        var sd = r.GetDisplaySignalData(ch, i); // Per-Signal 필터 적용된 표시값
                        if (sd == null || sd.Length == 0) continue;
                        string varName = names != null && i < names.Count ? names[i] : null;

                        RtScopeSignal matchedSig = null;
                        if (varName != null) chSignalByName.TryGetValue(varName, out matchedSig);
                        // A channel is hidden only when it matches a slot that is switched off.
                        // Channels whose names match no slot are still drawn.
                        if (matchedSig != null && !matchedSig.IsActive) continue;

                        ScottPlot.Plottables.Signal plottable = vm.PlotControl.Plot.Add.Signal(sd, dt);

                        // The right axis is created on demand. ClearUnusedRightAxis below removes
                        // it again if no signal ends up using it.
                        if (GetRecordSignalYAxis(r, ch, i) == "Y-Right")
                        {
                            plottable.Axes.YAxis = GetOrCreateYRAxis(_recLayer, vm);
                        }

                        string legendName = varName ?? $"Ch{i + 1}";
                        // The selected record keeps its legend and slot styling, while every other
                        // visible record is drawn in the dimmed color and width without legend
                        // text.
                        if (isSelected)
                        {
                            plottable.LegendText = legendNamesUsed.Add(legendName) ? legendName : "";
                            if (varName != null && chSignalByName.TryGetValue(varName, out var slot))
                                ApplySignalStyle(plottable, slot);
                        }
                        else
                        {
                            plottable.LegendText = "";
                            plottable.Color = ScopeVisuals.DimmedSignal;
                            plottable.LineWidth = ScopeVisuals.DimmedLineWidth;
                        }
                    }
                }

                // Legend visibility is read from the global setting on every redraw.
                vm.PlotControl.Plot.Legend.IsVisible = GlobalSettings.IsSignalLabelVisible;

                // Cursor and hover lines are rebuilt on each redraw, after the Clear at the top of
                // the loop.
                CreateCursorLines(_recLayer, vm);
                CreateHoverCrossLine(_recLayer, vm, GlobalSettings.CursorLabelBold);

                if (autoFit) vm.PlotControl.Plot.Axes.AutoScale();
                // Runs after any autoscale, so the unused right axis is dropped from the final
                // layout.
                ScopeVisuals.ClearUnusedRightAxis(vm.PlotControl.Plot);
                vm.PlotControl.Refresh();
            }

            // Readouts are refreshed only after every chart has been redrawn.
            foreach (var rvm in RecordChartViewModels)
                UpdateRecordCursorValues(rvm);
        }

        /// <summary>
        /// The chart index is the view model's position in RecordChartViewModels, and a view model
        /// not in that list is ignored. Each signal's readouts are zeroed when there is no target
        /// record, the name is blank, or the record has no matching variable for this chart.
        /// </summary>
        private void UpdateRecordCursorValues(RtScopeViewModel vm)
        {
            int ch = RecordChartViewModels.IndexOf(vm);
            if (ch < 0) return;
            var rec = _recordViewTarget;

            foreach (var sig in vm.Signals)
            {
                if (string.IsNullOrWhiteSpace(sig.VariableName) ||
                    rec?.ChartSignalData == null || ch >= rec.ChartSignalData.Length || rec.ChartSignalData[ch] == null)
                {
                    sig.CursorA = sig.CursorB = sig.MaxValue = sig.MinValue = 0; continue;
                }

                int varIdx = -1;
                // IndexOf finds the first variable with this name, matching the first-wins lookup
                // used while plotting.
                if (rec.ChartSignalNames != null && ch < rec.ChartSignalNames.Length && rec.ChartSignalNames[ch] != null)
                    varIdx = rec.ChartSignalNames[ch].IndexOf(sig.VariableName);

                // A name found in the name list but past the end of the data list is treated as
                // missing.
                if (varIdx < 0 || varIdx >= rec.ChartSignalData[ch].Count)
                {
                    sig.CursorA = sig.CursorB = sig.MaxValue = sig.MinValue = 0; continue;
                }

                // Uses the same dt as plotting, so cursor times R1 and R2 map to the same sample
                // positions shown on the chart.
                double dt = rec.PeriodMs / 1000.0;
                double[] data = rec.ChartSignalData[ch][varIdx];

                // Reads the sample at each cursor time from the stored data and passes it through
                // the record's display transform for this channel and variable.
                sig.CursorA = rec.ApplyDisplayTransform(ch, varIdx, GetValueAtTime(data, dt, vm.R1));
                sig.CursorB = rec.ApplyDisplayTransform(ch, varIdx, GetValueAtTime(data, dt, vm.R2));

                // The min/max comes from the record, and both values become 0 when the record
                // cannot supply them.
                if (rec.TryGetDisplayMinMax(ch, varIdx, out double minVal, out double maxVal))
                {
                    sig.MinValue = minVal;
                    sig.MaxValue = maxVal;
                }
                else
                {
                    sig.MinValue = sig.MaxValue = 0;
                }
            }
        }
        /// <summary>
        /// ChartIndex group values are 1-based, so value 1 shows RecordChartViewModels[0].Title.
        /// Values outside the range keep the grid's default caption.
        /// </summary>
        private void RecordSignalGrid_CustomGroupDisplayText(object sender, CustomGroupDisplayTextEventArgs e)
        {
            if (e.Column?.FieldName == "ChartIndex")
            {
                if (e.Value is int chartIdx)
                {
                    int idx = chartIdx - 1;
                    if (idx >= 0 && idx < RecordChartViewModels.Count)
                        e.DisplayText = RecordChartViewModels[idx].Title;
                }
            }
        }
        /// <summary>
        /// Subscribes and unsubscribes records as the collection changes. Checkability is
        /// recalculated here only when items are added, so DeleteRecords calls it itself after
        /// removing records.
        /// </summary>
        private void OnRecordsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (RtMeasurementRecord r in e.NewItems)
                    r.PropertyChanged += OnRecordPropertyChanged;
            if (e.OldItems != null)
                foreach (RtMeasurementRecord r in e.OldItems)
                    r.PropertyChanged -= OnRecordPropertyChanged;
            if (e.NewItems != null) UpdateRecordCheckability();
        }
        /// <summary>
        /// Date groups show only the day. A GroupKey caption is built from the key's position in
        /// OrderGroupKeys, and a key not found there passes -1.
        /// </summary>
        private void RecordsGrid_CustomGroupDisplayText(object sender, CustomGroupDisplayTextEventArgs e)
        {
            if (e.Column?.FieldName == "RecordedDate")
            {
                if (e.Value is DateTime d)
                {
                    e.DisplayText = d.ToString("yyyy-MM-dd");
                    return;
                }
            }
            if (e.Column?.FieldName == "GroupKey" && e.Value is string key)
            {
                int idx = RtMeasurementRecord.OrderGroupKeys(MeasurementRecords).IndexOf(key);
                e.DisplayText = RecordGrouping.BuildDisplayText(key, idx);
            }
        }

        private void RecordsGrid_FocusedRowHandleChanged(object sender, FocusedRowHandleChangedEventArgs e)
        {
            UpdateSelectedGroupSignalInfo();
        }

     
        /// <summary>
        /// Expansion is reapplied after every regroup. The live group key is passed only while
        /// connected and null otherwise.
        /// </summary>
        private void RecordsGrid_EndGrouping(object sender, RoutedEventArgs e)
        {
            ApplyRecordGroupExpansion();
        }

        private void ApplyRecordGroupExpansion()
        {
            Services.RecordGridHelper.ApplyGroupExpansion(RecordsGrid, IsConnected ? GetLiveGroupKey() : null);
        }
        /// <summary>
        /// Setting a record's flag to false from inside this handler re-enters it for that record.
        /// The IsSelectedForDataView branch then returns early, and the IsVisible branch just
        /// replots.
        /// </summary>
        private void OnRecordPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is RtMeasurementRecord rec)) return;
            if (e.PropertyName == "IsSelectedForDataView")
            {
                // Keeps a single record selected for the data view. Pending data is loaded before
                // the table is built from it.
                if (!rec.IsSelectedForDataView) return;
                foreach (var r in MeasurementRecords)
                    if (r != rec) r.IsSelectedForDataView = false;
                if (rec.IsDataPending) RtScopeRecordDbService.Instance.LoadRecordData(rec);
                SelectedRecordDataView = BuildDataTable(rec, IsTimeCompensationOn).DefaultView;
            }
            else if (e.PropertyName == "IsVisible")
            {
                if (rec.IsVisible)
                {
                    // While connected, only records whose GroupKey equals the live configuration
                    // can be checked. Unchecking re-enters this handler and replots before the
                    // message box appears.
                    if (IsConnected && rec.GroupKey != GetLiveGroupKey())
                    {
                        rec.IsVisible = false;
                        DXMessageBox.Show(
                            "통신 연결 중에는 현재 Measure Signals와 같은 구성의 레코드만 체크할 수 있습니다.",
                            "RT-Scope(MPU)", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    // Unchecks visible records from other groups, so every visible record shares
                    // one GroupKey.
                    foreach (var r in MeasurementRecords)
                    {
                        if (r != rec && r.IsVisible && r.GroupKey != rec.GroupKey) r.IsVisible = false;
                    }
                    if (rec.IsDataPending) RtScopeRecordDbService.Instance.LoadRecordData(rec);
                }
                // Runs on both check and uncheck, so the charts and signal list always reflect the
                // current visible set.
                PlotAllRecords(false);
                RefreshRecordSignalsView(false);
            }
            else if (e.PropertyName == "Note" || e.PropertyName == "ColorHex")
            {
   
                // Only records already stored in the DB, meaning DbId is set, have Note and
                // ColorHex written back.
                if (rec.DbId.HasValue) RtScopeRecordDbService.Instance.UpdateRecordMeta(rec);
            }
        }

      /// <summary>
      /// The button's Tag carries the record. If the DB delete throws, the error is shown, and the
      /// record is still removed from the list.
      /// </summary>
      private void BtnDeleteRecord_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b)) return;
            if (!(b.Tag is RtMeasurementRecord rec)) return;

            if (rec.DbId.HasValue)
            {
                try { RtScopeRecordDbService.Instance.DeleteRecord(rec.DbId.Value); }
                catch (Exception ex)
                {
                    MessageBox.Show($"DB 삭제 실패:\n{ex.Message}", "RT-Scope(MPU)",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            if (rec.IsSelectedForDataView) SelectedRecordDataView = null;
            MeasurementRecords.Remove(rec);
            // Selection falls back to the last remaining record, or to null when the list is
            // empty.
            if (SelectedRecord == rec) SelectedRecord = MeasurementRecords.LastOrDefault();
            PlotAllRecords(false);
            RefreshRecordSignalsView(false);
        }

        private void RecordsGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Both handles are reset to the int.MinValue sentinel on each open, so a handle from
            // an earlier menu is never reused.
            _pendingDeleteGroupRowHandle = int.MinValue;
            _pendingRenameGroupRowHandle = int.MinValue;

          
            int rh = Services.RecordGridHelper.HitTestGroupRow(RecordsGrid, e.OriginalSource as DependencyObject);
            bool isGroupRow = rh != int.MinValue;

            // Delete is offered for any group row that resolves to at least one record, and its
            // header shows the label and the count.
            var targets = isGroupRow ? CollectRecordsForGroupRow(rh) : new List<RtMeasurementRecord>();
            if (targets.Count > 0)
            {
                _pendingDeleteGroupRowHandle = rh;
                MnuDeleteRecordGroup.IsEnabled = true;
                MnuDeleteRecordGroup.Header = $"이 그룹의 레코드 전체 삭제 ({BuildGroupRowLabel(rh)}, {targets.Count}건)";
            }
            else
            {
                MnuDeleteRecordGroup.IsEnabled = false;
                MnuDeleteRecordGroup.Header = "이 그룹의 레코드 전체 삭제 (그룹 헤더를 우클릭하세요)";
            }

   
            // Rename is offered only for top-level GroupKey rows, never for date rows.
            if (isGroupRow && RecordsGrid.GetRowLevelByRowHandle(rh) == GROUP_RTMEASUREMENTRECORD_GROUPKEY)
            {
                _pendingRenameGroupRowHandle = rh;
                MnuRenameRecordGroup.IsEnabled = true;
                MnuRenameRecordGroup.Header = "이름 변경... (" + BuildGroupRowLabel(rh) + ")";
            }
            else
            {
                MnuRenameRecordGroup.IsEnabled = false;
                MnuRenameRecordGroup.Header = "이름 변경... (Signals Configuration 그룹만)";
            }
        }

   
        /// <summary>
        /// A GroupKey row matches every record with that key. A date row matches records under its
        /// parent row's key whose RecordedDate falls on the same day, at any time.
        /// </summary>
        private List<RtMeasurementRecord> CollectRecordsForGroupRow(int rowHandle)
        {
            int level = RecordsGrid.GetRowLevelByRowHandle(rowHandle);
            if (level == GROUP_RTMEASUREMENTRECORD_GROUPKEY)
            {
                string key = RecordsGrid.GetGroupRowValue(rowHandle) as string;
                return MeasurementRecords.Where(r => r.GroupKey == key).ToList();
            }

            if (level == GROUP_RTMEASUREMENTRECORD_RECORDEDDATE)
            {
                object v = RecordsGrid.GetGroupRowValue(rowHandle);
                if (v is DateTime date)
                {
         
                    int parentHandle = RecordsGrid.GetParentRowHandle(rowHandle);
                    string key = RecordsGrid.GetGroupRowValue(parentHandle) as string;
                    return MeasurementRecords
                        .Where(r => r.GroupKey == key && r.RecordedDate.Date == date.Date).ToList();
                }
            }
            // Data rows and any other group level yield an empty list.
            return new List<RtMeasurementRecord>();
        }

        /// <summary>
        /// Returns a "Signals Configuration" caption for key rows, the day for date rows, or a
        /// generic label otherwise.
        /// </summary>
        private string BuildGroupRowLabel(int rowHandle)
        {
            int level = RecordsGrid.GetRowLevelByRowHandle(rowHandle);
            object groupValue = RecordsGrid.GetGroupRowValue(rowHandle);
            if (level == GROUP_RTMEASUREMENTRECORD_GROUPKEY)
            {
                string key = groupValue as string ?? "";
                int idx = RtMeasurementRecord.OrderGroupKeys(MeasurementRecords).IndexOf(key);
                return "Signals Configuration " + RecordGrouping.BuildDisplayText(key, idx);
            }
            if (groupValue is DateTime date) return date.ToString("yyyy-MM-dd");
            return "선택한 그룹";
        }
        /// <summary>
        /// These level numbers assume the grid groups by GroupKey first and by RecordedDate second.
        /// </summary>
        private const int GROUP_RTMEASUREMENTRECORD_GROUPKEY = 0;
        private const int GROUP_RTMEASUREMENTRECORD_RECORDEDDATE = 1;

        private void MnuRenameRecordGroup_Click(object sender, RoutedEventArgs e)
        {
            // The handle is cleared before use, so each context-menu open allows at most one
            // rename.
            int rh = _pendingRenameGroupRowHandle;
            _pendingRenameGroupRowHandle = int.MinValue;
            if (rh == int.MinValue) return;
            if (!(RecordsGrid.GetGroupRowValue(rh) is string key) || key.Length == 0) return;

            // A false result ends the handler with no refresh and no event.
            if (!Services.RecordGridHelper.RenameGroup(Window.GetWindow(this), "RT-Scope(MPU)", key, key))
                return;

         
            // The grid re-reads its data so group captions pick up the new name, and subscribers
            // are then notified.
            RecordsGrid.RefreshData();
            RecordGroupRenamed?.Invoke(this, EventArgs.Empty);
        }

        private void MnuDeleteRecordGroup_Click(object sender, RoutedEventArgs e)
        {
            // The handle is consumed the same way as for rename. Records are collected again, and
            // the confirmation defaults to Cancel.
            int rh = _pendingDeleteGroupRowHandle;
            _pendingDeleteGroupRowHandle = int.MinValue;
            if (rh == int.MinValue) return;

            var targets = CollectRecordsForGroupRow(rh);
            if (targets.Count == 0) return;

            var confirm = DXMessageBox.Show(
                $"{BuildGroupRowLabel(rh)} 그룹의 레코드 {targets.Count}건을 삭제합니다.\n"
                + "DB에서도 함께 삭제되며 되돌릴 수 없습니다.\n\n계속하시겠습니까?",
                "레코드 그룹 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (confirm != MessageBoxResult.OK) return;

            DeleteRecords(targets);
        }
        /// <summary>
        /// A record whose DB delete throws is skipped and stays in the list. Its Note and the error
        /// text are collected, and at most ten of them are shown at the end.
        /// </summary>
        private void DeleteRecords(List<RtMeasurementRecord> targets)
        {
            var failures = new List<string>();
            bool removedSelectedDataView = false;

            foreach (var rec in targets)
            {
                if (rec.DbId.HasValue)
                {
                    try { RtScopeRecordDbService.Instance.DeleteRecord(rec.DbId.Value); }
                    catch (Exception ex)
                    {
                        failures.Add($"{rec.Note}: {ex.Message}");
                        continue;
                    }
                }
                // The data view is cleared only after the loop, and only if a removed record was
                // the one feeding it.
                if (rec.IsSelectedForDataView) removedSelectedDataView = true;
                MeasurementRecords.Remove(rec);
            }

            if (removedSelectedDataView) SelectedRecordDataView = null;
            // Selection is moved only when the selected record is null or was removed.
            if (SelectedRecord == null || !MeasurementRecords.Contains(SelectedRecord))
                SelectedRecord = MeasurementRecords.LastOrDefault();

            PlotAllRecords(false);
            RefreshRecordSignalsView(false);
         
            // Needed because removals alone do not recalculate checkability in
            // OnRecordsCollectionChanged.
            UpdateRecordCheckability();

            if (failures.Count > 0)
            {
                DXMessageBox.Show(
                    $"{targets.Count}건 중 {failures.Count}건을 삭제하지 못했습니다:\n\n" + string.Join("\n", failures.Take(10)),
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Shows an information message when there are no records. Otherwise it opens the export
        /// dialog modally with the whole collection, owned by this view's window.
        /// </summary>
        private void BtnCsvExport_Click(object sender, RoutedEventArgs e)
        {
            if (MeasurementRecords.Count == 0)
            {
                DXMessageBox.Show("내보낼 측정 레코드가 없습니다.", "RT-Scope(MPU)",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new RtScopeCsvExportDialog(MeasurementRecords) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }
    }
}
