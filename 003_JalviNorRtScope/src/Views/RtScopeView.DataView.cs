using DevExpress.Xpf.Grid;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataRow = System.Data.DataRow;

namespace JalviNor.RtScope.Views
{
    // 데이터 테이블(Data View) 열 보이기/숨기기 토글
    public partial class RtScopeView
    {
        /// <summary>
        /// Opening restores the width remembered at the last close, and closing collapses both the
        /// data column and its splitter column to zero so no empty strip is left.
        /// </summary>
        private void ToggleDataViewColumn_Click(object sender, RoutedEventArgs e)
        {
            if (BtnToggleDataView.IsChecked == true)
            {
                // 닫혀 있던 컬럼을 다시 연다 — 이전 너비 복원
                DataViewColumn.Width = new GridLength(_dataViewLastWidth);
                DataViewSplitterColumn.Width = GridLength.Auto;
                DataViewSplitter.Visibility = Visibility.Visible;
                DataViewHostGrid.Visibility = Visibility.Visible;
            }
            else
            {
                // 닫기: 현재 너비 기억 후 접기
                if (DataViewColumn.ActualWidth > 0)
                {
                    // Only a positive width is remembered, so a second close while already
                    // collapsed keeps the last real width instead of restoring to zero.
                    _dataViewLastWidth = DataViewColumn.ActualWidth;
                }

                DataViewSplitter.Visibility = Visibility.Collapsed;
                DataViewHostGrid.Visibility = Visibility.Collapsed;
                DataViewSplitterColumn.Width = new GridLength(0);
                DataViewColumn.Width = new GridLength(0);
            }
        }

        // ═════ Data View 영역 ═════
        // RawDataView와 Gap View, 신호별 표시 토글을 함께 갱신한다
        private void RefreshDataView()
        {
            // 신호 목록은 테이블의 컬럼에서 유도되므로, 데이터가 바뀔 때마다
            // 토글 목록을 다시 만들고 그리드에 새 데이터를 연결한다
            var dataView = RawDataView;
            RebuildSignalVisibilityItems(dataView);
            SharedDataViewGrid.ItemsSource = dataView;
            RebuildGapPositionsText(dataView);
        }

        // 현재 테이블의 고정 컬럼(Index/TIME/IsGap)을 제외한 데이터 컬럼에 토글
        // 행을 맞춘다
        private void RebuildSignalVisibilityItems(DataView dataView)
        {
            // Fixed columns are filtered out by IsDataViewValueColumn, so only signal columns get
            // a toggle row; the handler is passed so each item's IsChecked change reapplies
            // visibility.
            DataViewGridHelper.RebuildVisibilityItems(
                SignalVisibilityItems,
                dataView,
                IsDataViewValueColumn,
                SignalVisibilityItem_PropertyChanged);
        }

        private void SignalVisibilityItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsChecked changes touch column visibility; other property changes on a toggle
            // item are ignored.
            if (e.PropertyName == nameof(SignalVisibilityItem.IsChecked))
            {
                ApplySignalColumnVisibility();
            }
        }

        // 토글 상태에 맞춰 RawDataView 컬럼의 표시/숨김을 갱신한다
        // (그리드가 만든 컬럼은 즉시, 아직 없는 컬럼은 AutoGeneratingColumn에서 적용)
        private void ApplySignalColumnVisibility()
        {
            DataViewGridHelper.ApplyColumnVisibility(
                SharedDataViewGrid,
                SignalVisibilityItems,
                IsDataViewValueColumn);
        }

        // 좌측 패널 높이를 기준으로 RecordSelectorScroll/RecordSelectorRow 높이를 제한한다
        private void DataViewLeftPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width-only resizes do not affect the height cap, so they are skipped.
            if (!e.HeightChanged)
            {
                return;
            }

            DataViewGridHelper.ApplyRecordSelectorHeightCap(
                e.NewSize.Height,
                RecordSelectorScroll,
                RecordSelectorRow);
        }

        private void BtnSelectAllSignals_Click(object sender, RoutedEventArgs e)
        {
            DataViewGridHelper.SetAllChecked(SignalVisibilityItems, true);
        }

        private void BtnDeselectAllSignals_Click(object sender, RoutedEventArgs e)
        {
            DataViewGridHelper.SetAllChecked(SignalVisibilityItems, false);
        }

        // gap 행(IsGap=True)의 Index 목록을 요약 텍스트로 만든다
        private void RebuildGapPositionsText(DataView dataView)
        {
            // The text block may not exist yet when this runs, in which case nothing is built.
            if (TxtGapPositions == null)
            {
                return;
            }

            // A null view or table gives a null list, and a row whose IsGap is not a bool counts
            // as not a gap; both cases end in the "(없음)" placeholder.
            var positions = dataView?.Table?.Rows.Cast<DataRow>()
                .Where(r => (r["IsGap"] as bool?) == true)
                .Select(r => r["Index"].ToString())
                .ToList();
            TxtGapPositions.Text = positions != null && positions.Count > 0
                ? string.Join(", ", positions)
                : "(없음)";
        }

        // Gap View 리스트 항목 클릭 → 우측 Raw Data View를 해당 행으로 이동
        private void FocusDataRow(int? idx)
        {
            if (idx.HasValue)
            {
                DataViewGridHelper.FocusRow(SharedDataViewGrid, idx.Value);
            }
        }

        // 행 번호 입력 → Data View(RawDataView)를 해당 행으로 이동한다.
        // 총 행 개수를 넘는 번호는 범위 내로 맞춰 이동한다
        private void BtnGotoRowIndex_Click(object sender, RoutedEventArgs e)
        {
            // Input that is not an integer is ignored without moving the grid.
            if (!int.TryParse(TxtGotoRowIndex.Text, out int rowIndex))
            {
                return;
            }

            // The row count comes from the grid's current source, so it is zero when no DataView
            // is bound; the helper clamps the requested row against this count.
            int totalCount = (SharedDataViewGrid?.ItemsSource as DataView)?.Count ?? 0;
            DataViewGridHelper.FocusRowClamped(SharedDataViewGrid, rowIndex, totalCount);
        }

        // 신호(데이터) 컬럼 판별 — 고정 컬럼(Index/TIME/IsGap)은 제외
        private static bool IsDataViewValueColumn(string fieldName)
        {
            // These three names are the fixed columns; any other field is treated as a signal
            // column, so a new fixed column must be added here as well.
            return fieldName != "Index"
                   && fieldName != "TIME"
                   && fieldName != "IsGap";
        }

        // 신호 컬럼 생성 시 소수자리수 포맷 적용 + 토글 상태에 맞춰 표시/숨김
        // (신호 표시 토글이 실제 신호 컬럼 표시/숨김과 연동되도록 한다)
        private void DataViewGrid_AutoGeneratingColumn(object sender, AutoGeneratingColumnEventArgs e)
        {
            // Fixed columns keep the grid's default format and are always shown.
            if (!(e.Column is GridColumn gridColumn) || !IsDataViewValueColumn(gridColumn.FieldName))
            {
                return;
            }

            // 컬럼 생성 시 포맷 적용 (각 변수의 VariableType 기준)
            DataViewGridHelper.ApplyDecimalFormat(
                gridColumn,
                GetDataViewColumnDecimals(gridColumn.FieldName));
            // A column generated after the user changed toggles still gets the right visibility,
            // because it did not exist when ApplySignalColumnVisibility ran.
            DataViewGridHelper.ApplyColumnVisibility(gridColumn, SignalVisibilityItems);
        }

        // 해당 신호가 Integer 변수면 0, 아니면 그리드 공통 자릿수(설정) 반환
        private int GetDataViewColumnDecimals(string fieldName)
        {
            // The decimal count is looked up on the table behind the grid, so it is only 0 when
            // that table marks the column with VariableType "Integer"; a missing table or column
            // falls back to the global setting.
            var table = (SharedDataViewGrid?.ItemsSource as DataView)?.Table;
            return (table != null
                    && table.Columns.Contains(fieldName)
                    && table.Columns[fieldName].ExtendedProperties["VariableType"] as string == "Integer")
                ? 0
                : GlobalSettings.VariableDecimalPlaces;
        }

        // 그리드 공통 소수자리수(GlobalSettings.VariableDecimalPlaces) 변경 시
        // 신호 컬럼 포맷 재적용. Integer 컬럼은 0 유지
        private void ApplyDataViewDecimalFormat()
        {
            if (SharedDataViewGrid == null)
            {
                return;
            }

            // Only GridColumn instances are reformatted, and each one is looked up again so
            // Integer columns stay at 0 decimals.
            foreach (var col in SharedDataViewGrid.Columns.OfType<GridColumn>())
            {
                if (IsDataViewValueColumn(col.FieldName))
                {
                    DataViewGridHelper.ApplyDecimalFormat(col, GetDataViewColumnDecimals(col.FieldName));
                }
            }
        }
    }
}
