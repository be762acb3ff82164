/*
 * Holds a fixed list of selectable SP scope variables, each with a display name, unit and purpose
 * text. Helpers look a variable up by key and build its per-axis variable name from the key.
 */
using System.Collections.Generic;

namespace JalviNor.RtScope.Services {
    public sealed class RtSpVariableInfo {
        public string Key;
        public string DisplayName;
        public string Unit;
        public string Purpose;
    }

    public static class RtSpVariableCatalog {
        /// <summary>
        /// This key and display name stand for the "not used" choice; Find returns null and
        /// BuildSpVariableName returns an empty string for it.
        /// </summary>
        public const string UnusedKey = "";
        public const string UnusedDisplayName = "(사용 안 함)";

        /// <summary>
        /// Find returns the first entry in this order whose key matches.
        /// </summary>
        public static readonly IReadOnlyList<RtSpVariableInfo> Variables = new List<RtSpVariableInfo>() {
            new RtSpVariableInfo() {
                Key = "PE", DisplayName = "Position Error", Unit = "counts", Purpose = "추종 오차, 제어 루프 성능"
            },
            new RtSpVariableInfo() {
                Key = "fpos", DisplayName = "Feedback Position", Unit = "counts", Purpose = "위치 궤적, 공간 주기성"
            },
            new RtSpVariableInfo() {
                Key = "fvel", DisplayName = "Feedback Velocity", Unit = "counts 기반", Purpose = "속도 리플, 진동 성분"
            },
            new RtSpVariableInfo() {
                Key = "sin", DisplayName = "Sin Analog Input", Unit = "(internal)", Purpose = "엔코더 원신호"
            },
            new RtSpVariableInfo() {
                Key = "cos", DisplayName = "Cos Analog Input", Unit = "(internal)", Purpose = "엔코더 원신호"
            },
            new RtSpVariableInfo() {
                Key = "is", DisplayName = "Phase A Current", Unit = "(internal)", Purpose = "상전류 (전기적 이상)"
            },            
            new RtSpVariableInfo() {
                Key = "it", DisplayName = "Phase B Current", Unit = "(internal)", Purpose = "상전류 (전기적 이상)"
            },
            new RtSpVariableInfo() {
                Key = "command", DisplayName = "Current Command", Unit = "(internal)", Purpose = "토크/전류 지령, 루프 기인 판별"
            }
        };

        /// <summary>
        /// Matches keys linearly and case-sensitively; returns null for a null, empty or unknown
        /// key.
        /// </summary>
        public static RtSpVariableInfo Find(string key) {
            if (string.IsNullOrEmpty(key)) {
                return null;
            }
            foreach (RtSpVariableInfo info in Variables) {
                if (info.Key == key) {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the per-axis variable path: axis 0 and key "PE" give "axes[0].PE". The axis is
        /// not range-checked.
        /// </summary>
        public static string BuildSpVariableName(int axis, string key) {
            if (string.IsNullOrEmpty(key)) {
                return string.Empty;
            }
            return string.Format("axes[{0}].{1}", axis, key);
        }
    }
}
