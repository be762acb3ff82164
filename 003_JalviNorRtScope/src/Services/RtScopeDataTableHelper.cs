/*
 * Makes column names unique against the reserved names and against each other, ignoring case. The
 * output keeps the input's order and count.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace JalviNor.RtScope.Services {
    /// <summary>
    /// DataTable 생성 시 컬럼 이름 중복을 방지하는 유틸리티.
    /// DataTable은 중복된 컬럼 이름을 허용하지 않으므로
    /// 충돌하는 이름에 _2, _3 접미사를 붙여 유니크하게 만든다.
    /// </summary>
    internal static class RtScopeDataTableHelper {
        public static List <string> DedupeColumnNames(IReadOnlyList <string> names, IEnumerable <string> reservedNames) {
            HashSet <string> takenNames = new HashSet <string>(StringComparer.OrdinalIgnoreCase);
            foreach (string reservedName in reservedNames) {
                takenNames.Add(reservedName);
            }
            List <string> result = new List <string>(names.Count);
            foreach (string raw in names) {
                // Blank names become "VAR", so three blanks yield VAR, VAR_2 and VAR_3.
                string baseName = string.IsNullOrWhiteSpace(raw) ? "VAR" : raw;
                string candidate = baseName;
                int suffix = 2;
                // Suffixed names are recorded as taken too, so the input x, x, x_2 gives x, x_2,
                // x_2_2.
                while (takenNames.Contains(candidate)) {
                    candidate = string.Format("{0}_{1}", baseName, suffix++);
                }
                takenNames.Add(candidate);
                result.Add(candidate);
            }
            return result;
        }
    }
}
