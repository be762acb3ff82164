using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using JalviNor.RtScope.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalviNor.RtScope.Services
{
    /// <summary>시그널 표시 항목 — 이름은 변수열 캡션과 동일, 체크 = 그래프 표시.</summary>
    public class SignalVisibilityItem : ObservableObject
    {
        private bool _isChecked;

        public string Name { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set => SetField(ref _isChecked, value);
        }

        public SignalVisibilityItem(string name, bool isChecked)
        {
            Name = name;
            _isChecked = isChecked;
        }
    }

    /// <summary>시그널 체크박스·그리드 공용 헬퍼 (계측 로그·저장 데이터 뷰어 공용).</summary>
    internal static class DataViewGridHelper
    {
        /// <summary>DataView의 값 컬럼으로 시그널 항목을 다시 만든다 — 기존 체크 상태 보존. 호출자는 <paramref name="onItemChanged"/>로 구독해 그래프 갱신을 연결한다.</summary>
        public static void RebuildVisibilityItems(
            ObservableCollection<SignalVisibilityItem> items,
            DataView dataView,
            Func<string, bool> isValueColumn,
            PropertyChangedEventHandler onItemChanged)
        {
            // Saves the check states by name before clearing, so signals that still exist keep
            // their state after the rebuild.
            var previous = items.ToDictionary(i => i.Name, i => i.IsChecked);
            // Unsubscribes the old items so the discarded objects no longer raise graph refreshes.
            foreach (var item in items) item.PropertyChanged -= onItemChanged;
            items.Clear();

            // A null view or table gives an empty list instead of throwing.
            var names = dataView?.Table?.Columns.Cast<DataColumn>()
                                 .Select(c => c.ColumnName)
                                 .Where(isValueColumn)
                         ?? Enumerable.Empty<string>();
            foreach (string name in names)
            {
                // A new signal starts checked (shown), and an existing one keeps its earlier
                // state.
                var item = new SignalVisibilityItem(name, previous.TryGetValue(name, out bool isChecked) ? isChecked : true);
                item.PropertyChanged += onItemChanged;
                items.Add(item);
            }
        }

        /// <summary>값 열마다 이름이 같은 항목의 체크 상태를 표시 여부로 적용한다.</summary>
        public static void ApplyColumnVisibility(GridControl grid, IEnumerable<SignalVisibilityItem> items, Func<string, bool> isValueColumn)
        {
            if (grid == null)
            {
                return;
            }
            foreach (GridColumn column in grid.Columns.OfType<GridColumn>())
            {
                if (isValueColumn(column.FieldName))
                {
                    ApplyColumnVisibility(column, items);
                }
            }
        }

        /// <summary>열의 표시 여부를 이름이 같은 항목의 체크 상태에 맞춘다.</summary>
        public static void ApplyColumnVisibility(GridColumn column, IEnumerable<SignalVisibilityItem> items)
        {
            // Columns with no matching item keep their current visibility.
            var item = items.FirstOrDefault(i => i.Name == column.FieldName);
            if (item != null)
            {
                column.Visible = item.IsChecked;
            }
        }

        /// <summary>전체 선택/해제.</summary>
        public static void SetAllChecked(IEnumerable<SignalVisibilityItem> items, bool isChecked)
        {
            foreach (var item in items)
            {
                // Each setter raises PropertyChanged, so subscribers may react once per item.
                item.IsChecked = isChecked;
            }
        }

        /// <summary>컬럼을 지정한 소수 자릿수로 포맷 — 표시 전용, 소스 값은 정밀도 그대로.</summary>
        public static void ApplyDecimalFormat(GridColumn column, int decimals)
        {
            column.EditSettings = new TextEditSettings
            {
                MaskType = DevExpress.Xpf.Editors.MaskType.Numeric,
                Mask = "F" + decimals,
                MaskUseAsDisplayFormat = true,
            };
        }

        /// <summary>해당 행을 포커스하고 보이도록 스크롤 — 범위 밖 인덱스는 호출부에서 거른다.</summary>
        public static void FocusRow(GridControl grid, int rowIndex)
        {
            if (!(grid?.View is TableView view))
            {
                return;
            }
            view.FocusedRowHandle = rowIndex;
            view.ScrollIntoView(rowIndex);
        }

		/// <summary>행 인덱스를 <c>[0, rowCount-1]</c>로 보정해 포커스한다 — 행이 없으면 아무것도 하지 않는다.</summary>
		public static void FocusRowClamped(GridControl grid, int rowIndex, int rowCount)
		{
			if (rowCount <= 0)
			{
				return;
			}
			// Clamps the index. Example: index 12 with 10 rows focuses row 9, and index -3 focuses
			// row 0.
			FocusRow(grid, Math.Max(0, Math.Min(rowCount - 1, rowIndex)));
		}

		/// <summary>시그널 체크박스 상자 높이 상한을 패널 높이의 절반으로 갱신한다 — ScrollViewer MaxHeight와 외곽 <c>RowDefinition</c> MaxHeight에 동시에 적용한다.</summary>
		public static void ApplyRecordSelectorHeightCap(double panelHeight, ScrollViewer scroll, RowDefinition row)
		{
			double cap = panelHeight / 2.0;
			// Skips a zero or negative cap, which happens before layout has given the panel a
			// height.
			if (cap <= 0.0)
			{
				return;
			}
			if (scroll != null)
			{
				scroll.MaxHeight = cap;
			}
			if (row != null)
			{
				row.MaxHeight = cap;
			}
		}
	}
}
