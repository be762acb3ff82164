using DevExpress.Xpf.Grid;
using JalviNor.RtScope.Views;
using System;
using System.Collections.Generic;
using System.Windows;

namespace JalviNor.RtScope.Services
{
	/// <summary>계측 레코드 그룹화 그리드 공용 헬퍼 — 구성(상위)·일자(하위) 2계층 그룹행을 다룬다.</summary>
	internal static class RecordGridHelper
	{
		/// <summary>무효 행 핸들 값.</summary>
		public const int InvalidRowHandle = int.MinValue;

		private const int GROUP_LEVEL_PARENT = 0;
		private const int GROUP_LEVEL_CHILD = 1;

		/// <summary>지정한 계층 레벨의 모든 그룹행 핸들(현재 보이는 순서).</summary>
		public static List<int> GetGroupRowHandlesByLevel(GridControl grid, int level)
		{
			List<int> handles = new List<int>();
			// Only visible rows are scanned, so groups inside collapsed parents are not returned.
			for (int v = 0; v < grid.VisibleRowCount; v++)
			{
				int h = grid.GetRowHandleByVisibleIndex(v);
				if (grid.IsGroupRowHandle(h) && grid.GetRowLevelByRowHandle(h) == level)
				{
					handles.Add(h);
				}
			}
			return handles;
		}

		/// <summary>지정 그룹행을 <paramref name="expand"/>에 맞춰 펼치거나 접는다(이미 원하는 상태면 no-op).</summary>
		public static void SetGroupRowExpanded(GridControl grid, int rowHandle, bool expand)
		{
			// Skipping a group already in the wanted state avoids an extra expand or collapse
			// call.
			if (grid.IsGroupRowExpanded(rowHandle) == expand)
			{
				return;
			}
			if (expand)
			{
				grid.ExpandGroupRow(rowHandle);
				return;
			}
			grid.CollapseGroupRow(rowHandle);
		}

		/// <summary>중첩 그룹 펼침 정책 — 상위(구성) 계층은 라이브 그룹만 펼치고(<paramref name="liveGroupKey"/>가 null이면 전부), 일자(하위) 계층은 오늘 날짜만 펼치고 나머지는 접는다.</summary>
		public static void ApplyGroupExpansion(GridControl grid, string liveGroupKey)
		{
			if (grid == null)
			{
				return;
			}

			// Parents are handled first, because expanding them makes their child groups visible
			// for the next scan.
			foreach (int parentHandle in GetGroupRowHandlesByLevel(grid, GROUP_LEVEL_PARENT))
			{
				SetGroupRowExpanded(grid, parentHandle, liveGroupKey == null || grid.GetGroupRowValue(parentHandle) as string == liveGroupKey);
			}

			foreach (int childHandle in GetGroupRowHandlesByLevel(grid, GROUP_LEVEL_CHILD))
			{
				// Only today's date group is expanded, and a value that is not a DateTime is
				// collapsed.
				SetGroupRowExpanded(grid, childHandle, grid.GetGroupRowValue(childHandle) is DateTime day && day.Date == DateTime.Today);
			}
		}

		/// <summary>포커스된 그룹행이 속한 상위(구성) 그룹값 — 포커스가 그룹행이 아니거나 값이 문자열이 아니면 null.</summary>
		public static string GetFocusedConfigGroupKey(GridControl grid)
		{
			int rowHandle = grid?.View?.FocusedRowHandle ?? InvalidRowHandle;
			if (rowHandle == InvalidRowHandle || !grid.IsGroupRowHandle(rowHandle))
			{
				return null;
			}
			// Walks up the parent handles to the top (config) level.
			while (grid.GetRowLevelByRowHandle(rowHandle) > GROUP_LEVEL_PARENT)
			{
				rowHandle = grid.GetParentRowHandle(rowHandle);
				if (rowHandle == InvalidRowHandle)
				{
					return null;
				}
			}
			return grid.GetGroupRowValue(rowHandle) as string;
		}

		/// <summary>히트 테스트로 대상 그룹행 핸들을 구한다 — 그룹행이 아니면 InvalidRowHandle.</summary>
		public static int HitTestGroupRow(GridControl grid, DependencyObject source)
		{
			int rowHandle = (grid?.View as TableView)?.CalcHitInfo(source)?.RowHandle ?? InvalidRowHandle;
			return rowHandle != InvalidRowHandle && grid.IsGroupRowHandle(rowHandle) ? rowHandle : InvalidRowHandle;
		}

		/// <summary>그룹 이름 입력 다이얼로그로 <paramref name="aliasKey"/> 별칭을 DB에 저장한다. DB 미선택이면 안내 후 false, 취소면 false.</summary>
		public static bool RenameGroup(Window owner, string caption, string groupKey, string aliasKey)
		{
			// Aliases are stored in the selected DB, so without one there is nowhere to save.
			if (!RtScopeRecordDbService.Instance.IsDatabaseSelected)
			{
				DevExpress.Xpf.Core.DXMessageBox.Show("이름은 현재 선택된 DB에 저장됩니다. 먼저 Settings 패널의 Database 그룹박스에서 DB를 선택해주세요.", caption, MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
			RtScopeGroupRenameDialog dlg = new RtScopeGroupRenameDialog(groupKey, RtScopeRecordDbService.Instance.GetGroupAlias(aliasKey)) { Owner = owner };
			if (dlg.ShowDialog() != true)
			{
				return false;
			}
			RtScopeRecordDbService.Instance.SetGroupAlias(aliasKey, dlg.AliasName);
			return true;
		}
	}
}
