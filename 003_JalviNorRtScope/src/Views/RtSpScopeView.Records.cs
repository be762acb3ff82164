/*
 * Handles the SP record list for RtSpScopeView: the grid grouped by signal configuration and then
 * by date, per-record switches, and the Data View table. Each listed record is subscribed to
 * OnSpRecordPropertyChanged. Selecting a record for the Data View, showing it, or editing its note
 * or colour flows from there into data loading, plotting or a DB update. Context-menu actions on
 * group rows are two-step. Opening the menu stores the group row handle, and the click consumes
 * it. Signal Scale/Offset edits move between the signal rows and the shown record through
 * LoadRecordTransformIntoSignals and PersistRecordSignalTransform.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using DevExpress.Xpf.Grid;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// SP 레코드 그리드(구성·일자 그룹, 그룹 이름 변경/삭제, Show/Data/Note/Color, 삭제), 신호 표시 변환,
    /// Data View — RtScopeView 가 MPU 레코드에 하는 일의 SP 판.
    /// </summary>
    public partial class RtSpScopeView
    {
        /// <summary>그리드 그룹 레벨: 0 = 신호 구성(GroupKey), 1 = 일자(RecordedDate).</summary>
        private const int GroupLevelGroupKey = 0;
        /// <summary>
        /// Both levels are compared against GetRowLevelByRowHandle, so they must follow the grid's
        /// grouping column order.
        /// </summary>
        private const int GroupLevelRecordedDate = 1;

        /// <summary>int.MinValue = 이름 변경/삭제를 기다리는 그룹행 없음.</summary>
        private int _pendingRenameGroupRowHandle = int.MinValue;
        /// <summary>
        /// Set only while the context menu is open, and consumed by the matching click handler.
        /// </summary>
        private int _pendingDeleteGroupRowHandle = int.MinValue;
        /// <summary>
        /// Width in device-independent pixels that the Data View column gets back when reopened. It
        /// starts at 400 until the user closes a resized panel.
        /// </summary>
        private double _dataViewLastWidth = 400;

        public ObservableCollection<SignalVisibilityItem> SpSignalVisibilityItems { get; } = new ObservableCollection<SignalVisibilityItem>();

        /// <summary>SP 그룹 이름이 바뀌면 발생한다(분석 화면의 그룹 목록 갱신용).</summary>
        public event EventHandler RecordGroupRenamed;

        #region 레코드

        /// <summary>
        /// Keeps every listed record subscribed exactly while it is in SpRecords. Checkability is
        /// recomputed only when items arrive, because new records need IsCheckable set and possibly
        /// their group expanded.
        /// </summary>
        private void OnSpRecordsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (RtSpMeasurementRecord r in e.NewItems) r.PropertyChanged += OnSpRecordPropertyChanged;
            if (e.OldItems != null)
                foreach (RtSpMeasurementRecord r in e.OldItems) r.PropertyChanged -= OnSpRecordPropertyChanged;
            if (e.NewItems != null) UpdateSpRecordCheckability();
        }

        /// <summary>
        /// Each record change is dispatched by property name: the Data View choice, Show, or the
        /// note and colour metadata.
        /// </summary>
        private void OnSpRecordPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var rec = (RtSpMeasurementRecord)sender;
            if (e.PropertyName == nameof(RtSpMeasurementRecord.IsSelectedForDataView))
            {
                // Only one record feeds the Data View; clearing the others re-enters here and returns.
                if (!rec.IsSelectedForDataView) return;
                foreach (var r in SpRecords)
                    if (r != rec) r.IsSelectedForDataView = false;
                // Data may still be held back in the DB, so it is loaded before the table is built
                // from it.
                LoadSpRecordData(rec);
                SetSpDataView(BuildSpDataTableForExport(rec).DefaultView);
            }
            else if (e.PropertyName == nameof(RtSpMeasurementRecord.IsVisible))
            {
                if (rec.IsVisible)
                {
                    // Setting IsVisible back to false re-enters this handler on the hide path,
                    // which replots. The method then returns after the message.
                    if (IsConnected && rec.GroupKey != LiveGroupKey())
                    {
                        rec.IsVisible = false;
                        MessageBox.Show("통신 연결 중에는 현재 SP 신호 행과 같은 구성의 레코드만 체크할 수 있습니다.",
                            DisplayName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    // Shown records always share one signal configuration.
                    foreach (var r in SpRecords)
                        if (r != rec && r.IsVisible && r.GroupKey != rec.GroupKey) r.IsVisible = false;
                    // The record's samples must be in memory before PlotRecords draws it.
                    LoadSpRecordData(rec);
                }
                // Also runs when a record is hidden, so its line disappears.
                PlotRecords();
            }
            else if (e.PropertyName == nameof(RtSpMeasurementRecord.Note) || e.PropertyName == nameof(RtSpMeasurementRecord.ColorHex))
            {
                // Only records already stored in the DB keep the edit.
                if (rec.DbId.HasValue) RtScopeRecordDbService.Instance.UpdateSpRecordMeta(rec);
            }
        }

        private void LoadSpRecordData(RtSpMeasurementRecord record)
        {
            // Records whose data is already in memory are left alone. A failed load only shows a
            // status message.
            if (!record.IsDataPending) return;
            try { RtScopeRecordDbService.Instance.LoadSpRecordData(record); }
            catch (Exception ex) { SetStatus("레코드 읽기 실패: " + ex.Message); }
        }

        /// <summary>지금 신호 행으로 측정하면 레코드가 가질 GroupKey.</summary>
        private string LiveGroupKey()
        {
            var signals = ActiveSignals();
            // A temporary record computes the key, so the live key uses exactly the same rule as
            // stored records.
            return new RtSpMeasurementRecord
            {
                SignalKeys = signals.Select(s => s.VariableKey).ToList(),
                SignalAxes = signals.Select(s => s.Axis).ToList(),
            }.GroupKey;
        }

        /// <summary>
        /// 연결 중에는 지금 신호 행과 같은 구성의 레코드만 체크할 수 있고 나머지는 숨긴다. 미연결이면 모두 체크 가능.
        /// 그룹은 그 구성(미연결이면 전부)과 오늘 날짜만 펼친다.
        /// </summary>
        private void UpdateSpRecordCheckability()
        {
            // null means disconnected, which makes every record checkable and is also what
            // ApplyGroupExpansion receives.
            string liveGroupKey = IsConnected ? LiveGroupKey() : null;
            foreach (var record in SpRecords)
            {
                record.IsCheckable = liveGroupKey == null || record.GroupKey == liveGroupKey;
                // Hiding a record here raises IsVisible and replots through
                // OnSpRecordPropertyChanged.
                if (!record.IsCheckable && record.IsVisible) record.IsVisible = false;
            }
            RecordGridHelper.ApplyGroupExpansion(SpRecordsGrid, liveGroupKey);
        }

        private void SpRecordsGrid_CurrentItemChanged(object sender, CurrentItemChangedEventArgs e)
        {
            // Stored before plotting, because ShownRecord prefers the grid's current record when
            // it is visible.
            _selectedRecord = e.NewItem as RtSpMeasurementRecord;
            UpdateSpGroupInfo();
            PlotRecords();
        }

        private void SpRecordsGrid_FocusedRowHandleChanged(object sender, FocusedRowHandleChangedEventArgs e) => UpdateSpGroupInfo();

        /// <summary>그룹행에 포커스가 있으면 그 구성의 요약, 아니면 고른 레코드의 요약을 아래 칸에 보인다.</summary>
        private void UpdateSpGroupInfo()
        {
            string groupKey = RecordGridHelper.GetFocusedConfigGroupKey(SpRecordsGrid);
            // A focused configuration group row wins over the selected record. Otherwise the panel
            // follows _selectedRecord, which may be null.
            SpGroupInfoPanel.DataContext = groupKey != null ? RtSpRecordGroupInfo.FromGroup(groupKey) : RtSpRecordGroupInfo.From(_selectedRecord);
        }

        private void SpRecordsGrid_CustomGroupDisplayText(object sender, CustomGroupDisplayTextEventArgs e)
        {
            // Date group rows show the day only. Configuration rows show the ordinal and alias
            // built by BuildSpGroupDisplayText.
            if (e.Column?.FieldName == "RecordedDate" && e.Value is DateTime d) e.DisplayText = d.ToString("yyyy-MM-dd");
            else if (e.Column?.FieldName == "GroupKey" && e.Value is string key) e.DisplayText = BuildSpGroupDisplayText(key);
        }

        /// <summary>"#순번 별칭" — 별칭은 "SP:" 키로 저장된다.</summary>
        private string BuildSpGroupDisplayText(string key)
            => RecordGrouping.BuildDisplayText(RtScopeRecordDbService.BuildSpGroupAliasKey(key), RtSpMeasurementRecord.OrderGroupKeys(SpRecords).IndexOf(key));

        private void SpRecordsGrid_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // Both handles are reset on every open, so a menu click never acts on an earlier right-click.
            _pendingRenameGroupRowHandle = int.MinValue;
            _pendingDeleteGroupRowHandle = int.MinValue;
            // HitTestGroupRow returns int.MinValue when the click was not on a group row, and then
            // both menu items stay disabled.
            int rh = RecordGridHelper.HitTestGroupRow(SpRecordsGrid, e.OriginalSource as DependencyObject);
            var targets = rh != int.MinValue ? CollectSpRecordsForGroupRow(rh) : new List<RtSpMeasurementRecord>();
            MnuDeleteSpRecordGroup.IsEnabled = targets.Count > 0;
            // The header shows the label and count, for example "(2024 rows label, 5건)" when five
            // records would go.
            MnuDeleteSpRecordGroup.Header = targets.Count > 0
                ? $"이 그룹의 레코드 전체 삭제 ({BuildSpGroupRowLabel(rh)}, {targets.Count}건)"
                : "이 그룹의 레코드 전체 삭제 (그룹 헤더를 우클릭하세요)";
            if (targets.Count > 0) _pendingDeleteGroupRowHandle = rh;

            // Rename is offered only on level-0 configuration rows. Date rows can be deleted but
            // not renamed.
            bool configRow = rh != int.MinValue && SpRecordsGrid.GetRowLevelByRowHandle(rh) == GroupLevelGroupKey;
            MnuRenameSpRecordGroup.IsEnabled = configRow;
            MnuRenameSpRecordGroup.Header = configRow ? "이름 변경... (" + BuildSpGroupRowLabel(rh) + ")" : "이름 변경... (Signals 그룹만)";
            if (configRow) _pendingRenameGroupRowHandle = rh;
        }

        /// <summary>구성 그룹행이면 그 구성의 레코드, 일자 그룹행이면 상위 구성의 그 날 레코드.</summary>
        private List<RtSpMeasurementRecord> CollectSpRecordsForGroupRow(int rowHandle)
        {
            // Level 1 date rows take the configuration key from their parent row, so one day's
            // records are collected within that configuration only.
            int level = SpRecordsGrid.GetRowLevelByRowHandle(rowHandle);
            if (level == GroupLevelGroupKey)
            {
                string key = SpRecordsGrid.GetGroupRowValue(rowHandle) as string;
                return SpRecords.Where(r => r.GroupKey == key).ToList();
            }
            if (level == GroupLevelRecordedDate && SpRecordsGrid.GetGroupRowValue(rowHandle) is DateTime date)
            {
                string key = SpRecordsGrid.GetGroupRowValue(SpRecordsGrid.GetParentRowHandle(rowHandle)) as string;
                // Compares date parts only, so any time on that day matches.
                return SpRecords.Where(r => r.GroupKey == key && r.RecordedDate.Date == date.Date).ToList();
            }
            return new List<RtSpMeasurementRecord>();
        }

        private string BuildSpGroupRowLabel(int rowHandle)
        {
            object groupValue = SpRecordsGrid.GetGroupRowValue(rowHandle);
            if (SpRecordsGrid.GetRowLevelByRowHandle(rowHandle) == GroupLevelGroupKey)
                return "Signals " + BuildSpGroupDisplayText(groupValue as string ?? "");
            // A date row shows yyyy-MM-dd. Any other group value falls back to a generic label.
            return groupValue is DateTime date ? date.ToString("yyyy-MM-dd") : "선택한 그룹";
        }

        private void MnuRenameSpRecordGroup_Click(object sender, RoutedEventArgs e)
        {
            // The handle is read once and cleared, so a second click without reopening the menu
            // does nothing.
            int rh = _pendingRenameGroupRowHandle;
            _pendingRenameGroupRowHandle = int.MinValue;
            // The grid may have changed since the menu opened, so the row is checked again for a
            // non-empty string key.
            if (rh == int.MinValue || !(SpRecordsGrid.GetGroupRowValue(rh) is string key) || key.Length == 0) return;
            // A false result from RenameGroup, such as a cancelled dialog, leaves the grid and
            // listeners untouched.
            if (!RecordGridHelper.RenameGroup(Window.GetWindow(this), DisplayName, key, RtScopeRecordDbService.BuildSpGroupAliasKey(key))) return;
            // The name lives outside the rows; RefreshData asks for the group texts again.
            SpRecordsGrid.RefreshData();
            // Raised only after the grid shows the new name.
            RecordGroupRenamed?.Invoke(this, EventArgs.Empty);
        }

        private void MnuDeleteSpRecordGroup_Click(object sender, RoutedEventArgs e)
        {
            // Same one-shot handle as rename. The targets are collected again at click time rather
            // than reused from menu opening.
            int rh = _pendingDeleteGroupRowHandle;
            _pendingDeleteGroupRowHandle = int.MinValue;
            if (rh == int.MinValue) return;
            var targets = CollectSpRecordsForGroupRow(rh);
            if (targets.Count == 0) return;
            // Cancel is the default button, so pressing Enter does not delete.
            var confirm = MessageBox.Show(
                $"{BuildSpGroupRowLabel(rh)} 그룹의 레코드 {targets.Count}건을 삭제합니다.\nDB에서도 함께 삭제되며 되돌릴 수 없습니다.\n\n계속하시겠습니까?",
                "레코드 그룹 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (confirm == MessageBoxResult.OK) DeleteSpRecords(targets);
        }

        private void BtnDeleteSpRecord_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row's record. Anything else is ignored.
            if ((sender as FrameworkElement)?.Tag is RtSpMeasurementRecord rec) DeleteSpRecords(new List<RtSpMeasurementRecord> { rec });
        }

        /// <summary>DB 와 목록에서 지운다. DB 삭제에 실패한 레코드는 목록에 남겨 DB 와 맞춘다.</summary>
        private void DeleteSpRecords(List<RtSpMeasurementRecord> targets)
        {
            var failures = new List<string>();
            foreach (var rec in targets)
            {
                // Records that never reached the DB have no DbId and are only removed from the
                // list.
                if (rec.DbId.HasValue)
                {
                    try { RtScopeRecordDbService.Instance.DeleteSpRecord(rec.DbId.Value); }
                    catch (Exception ex)
                    {
                        failures.Add($"{rec.Note}: {ex.Message}");
                        // A record whose DB delete threw stays in the list so the list and DB
                        // still agree.
                        continue;
                    }
                }
                // Clears the Data View table if the deleted record was feeding it.
                if (rec.IsSelectedForDataView) SetSpDataView(null);
                // Removal raises CollectionChanged, which unsubscribes the record.
                SpRecords.Remove(rec);
            }
            // Replots once after all removals instead of once per record.
            PlotRecords();
            if (failures.Count > 0)
                MessageBox.Show($"{targets.Count}건 중 {failures.Count}건을 삭제하지 못했습니다:\n\n" + string.Join("\n", failures.Take(10)),
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion

        #region 신호 표시 변환(Scale/Offset)

        /// <summary>보여 주는 레코드가 바뀌면 그 레코드의 신호별 Scale/Offset 을 이름이 같은 신호 행에 불러온다.</summary>
        private void LoadRecordTransformIntoSignals(RtSpMeasurementRecord record)
        {
            if (record == null) return;
            // While this flag is set, OnSpSignalPropertyChanged ignores the Scale/Offset changes,
            // so loading a record is neither saved as a setting nor written back to the record.
            // finally clears the flag even if a setter throws.
            _isLoadingRecordTransform = true;
            try
            {
                foreach (var sig in Chart.Signals)
                {
                    int si = IndexOfSignal(record, sig.SpVariableName);
                    // Signal rows whose name the record lacks keep their current Scale/Offset.
                    if (si < 0) continue;
                    sig.Scale = record.GetSignalScale(si);
                    sig.Offset = record.GetSignalOffset(si);
                }
            }
            finally
            {
                _isLoadingRecordTransform = false;
            }
        }

        /// <summary>신호 행의 Scale/Offset 을 보여 주는 레코드의 같은 이름 신호에 적용하고 DB 에 쓴다.</summary>
        private void PersistRecordSignalTransform(RtSpScopeSignal sig)
        {
            // Applies to the record the chart shows, not the grid's current record.
            RtSpMeasurementRecord record = _shownRecord;
            int si = record == null ? -1 : IndexOfSignal(record, sig.SpVariableName);
            if (si < 0) return;
            // Memory is updated before the DB call, so a failed DB write leaves the in-memory
            // value changed while only a status message reports it.
            record.SignalScales[si] = sig.Scale;
            record.SignalOffsets[si] = sig.Offset;
            try { RtScopeRecordDbService.Instance.UpdateSpRecordSignalTransform(record, si, sig.Scale, sig.Offset); }
            catch (Exception ex) { SetStatus("표시 변환 저장 실패: " + ex.Message); }
        }

        #endregion

        #region Data View

        /// <summary>열 때 지난번 너비를 되살리고, 닫을 때 데이터 칸과 스플리터 칸을 0으로 접는다.</summary>
        private void BtnSpToggleDataView_Click(object sender, RoutedEventArgs e)
        {
            bool open = BtnSpToggleDataView.IsChecked == true;
            // The width is remembered only while the column is really open. For example, widening
            // to 520 and closing makes the next open use 520.
            if (!open && SpDataViewColumn.ActualWidth > 0) _dataViewLastWidth = SpDataViewColumn.ActualWidth;
            SpDataViewColumn.Width = new GridLength(open ? _dataViewLastWidth : 0);
            // The splitter column also collapses to zero so no gap is left when the panel is
            // closed.
            SpDataViewSplitterColumn.Width = open ? GridLength.Auto : new GridLength(0);
            SpDataViewSplitter.Visibility = SpDataViewHostGrid.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Data View 표를 바꾼다. 신호 체크 목록은 표의 값 열에서 다시 만든다(체크 상태 유지).</summary>
        private void SetSpDataView(DataView view)
        {
            // The visibility items are rebuilt before ItemsSource changes, because
            // AutoGeneratingColumn reads them to set each new column's visibility.
            DataViewGridHelper.RebuildVisibilityItems(SpSignalVisibilityItems, view, IsSpDataViewValueColumn, SpSignalVisibilityItem_PropertyChanged);
            SpDataViewGrid.ItemsSource = view;
        }

        /// <summary>Index/TIME 을 뺀 신호 열.</summary>
        private static bool IsSpDataViewValueColumn(string fieldName) => fieldName != "Index" && fieldName != "TIME";

        private void SpSignalVisibilityItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any check toggle reapplies visibility to every value column.
            if (e.PropertyName == nameof(SignalVisibilityItem.IsChecked))
                DataViewGridHelper.ApplyColumnVisibility(SpDataViewGrid, SpSignalVisibilityItems, IsSpDataViewValueColumn);
        }

        private void SpDataViewGrid_AutoGeneratingColumn(object sender, AutoGeneratingColumnEventArgs e)
        {
            // Index and TIME keep the grid's default format and are always visible.
            if (!IsSpDataViewValueColumn(e.Column.FieldName)) return;
            DataViewGridHelper.ApplyDecimalFormat(e.Column, GlobalSettings.SpVariableDecimalPlaces);
            DataViewGridHelper.ApplyColumnVisibility(e.Column, SpSignalVisibilityItems);
        }

        private void ApplySpDataViewDecimalFormat()
        {
            // Called when the decimal-places setting changes, because columns already generated
            // keep their old format.
            foreach (var column in SpDataViewGrid.Columns.Where(c => IsSpDataViewValueColumn(c.FieldName)))
                DataViewGridHelper.ApplyDecimalFormat(column, GlobalSettings.SpVariableDecimalPlaces);
        }

        /// <summary>
        /// Both buttons set every item, and each change reapplies column visibility through
        /// SpSignalVisibilityItem_PropertyChanged.
        /// </summary>
        private void BtnSpSelectAllSignals_Click(object sender, RoutedEventArgs e) => DataViewGridHelper.SetAllChecked(SpSignalVisibilityItems, true);

        private void BtnSpDeselectAllSignals_Click(object sender, RoutedEventArgs e) => DataViewGridHelper.SetAllChecked(SpSignalVisibilityItems, false);

        #endregion
    }
}
