using System.Collections.ObjectModel;

namespace JalviNor.ErrorMap.Models
{
    /// <summary>
    /// ErrorMapREP 다이얼로그용 Zone 항목
    /// </summary>
    public class ErrorMapRepZoneItem
    {
        public int AxisNumber { get; set; }              // 소속 축 번호
        public int ZoneNumber { get; set; }              // Zone 인덱스
        public bool IsActive { get; set; }               // 활성 여부
        public string DisplayText { get; set; }          // 표시 라벨
    }

    /// <summary>
    /// ErrorMapREP 다이얼로그용 Axis 항목 — 활성 여부 + Zone 자식 컬렉션 보유
    /// </summary>
    public class ErrorMapRepAxisItem
    {
        public int AxisNumber { get; set; }              // 축 번호
        public bool IsActive { get; set; }               // 활성 여부
        public string DisplayText { get; set; }          // 표시 라벨
        public ObservableCollection<ErrorMapRepZoneItem> Zones { get; set; } = new ObservableCollection<ErrorMapRepZoneItem>();
        /// <summary>
        /// An axis expands when it is active or has any zone children. This is computed on read and
        /// never raised as a change.
        /// </summary>
        public bool ShouldExpand => IsActive || Zones.Count > 0;
    }
}
