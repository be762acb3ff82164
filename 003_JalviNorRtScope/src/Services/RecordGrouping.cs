using System;
using System.Collections.Generic;
using System.Linq;

namespace JalviNor.RtScope.Services
{
	/// <summary>그룹 표시 공용 규칙 — "#순번 별칭" 형식. 순번은 그룹의 가장 이른 추가 시각 오름차순으로 #1부터 매긴다.</summary>
	internal static class RecordGrouping
	{
		/// <summary>레코드들을 그룹화해 추가 시각(레코드 중 가장 이른 값) 오름차순으로 정렬한 그룹키를 반환한다.</summary>
		public static List<string> OrderGroupKeys<T>(IEnumerable<T> records, Func<T, string> groupKeyOf, Func<T, DateTime> recordedAtOf)
		{
			// Sorts by each group's earliest record, so adding newer records never changes an
			// existing group's number.
			return records.GroupBy(groupKeyOf).OrderBy(g => g.Min(recordedAtOf)).Select(g => g.Key).ToList();
		}

		/// <summary>순번(0부터)과 DB 별칭으로 그룹행 표시 문구("#1" 또는 "#1 별칭")를 만든다 — 순번 음수는 "#"로 표시한다.</summary>
		public static string BuildDisplayText(string aliasKey, int orderedIndex)
		{
			// The index starts at zero but is shown from one. Example: 0 is shown as "#1".
			string numberText = orderedIndex >= 0 ? $"#{orderedIndex + 1}" : "#";
			string alias = RtScopeRecordDbService.Instance.GetGroupAlias(aliasKey);
			return string.IsNullOrWhiteSpace(alias) ? numberText : $"{numberText} {alias}";
		}
	}
}
