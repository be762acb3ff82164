/*
 * Immutable progress snapshot for database loading; null stage or detail text becomes an empty
 * string, and Percent is stored as given, without clamping.
 */
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Services {
    /// <summary>
    /// DB 로딩 진행 상황 (오프라인 분석용)
    /// </summary>
    internal class RtDbLoadProgress {
        public string Stage { get; }
        public string Detail { get; }
        public double Percent { get; }

        public RtDbLoadProgress(string stage, string detail, double percent) {
            this.Stage = stage ?? "";
            this.Detail = detail ?? "";
            this.Percent = percent;
        }
    }
}
