/*
 * Builds a group header's display values from a date-keyed CollectionViewGroup: a label with the
 * date and item count, and a flag for whether the group is today. Both are one-way, and
 * ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// 날짜 그룹 헤더 문구를 만든다 — "yyyy-MM-dd (N건)".
    /// </summary>
    public class DateGroupHeaderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a group whose Name is a DateTime gets the labelled form, so a group holding 3
            // items shows its yyyy-MM-dd date followed by (3건). Any other value falls back to its
            // ToString, and null becomes an empty string.
            if (value is CollectionViewGroup group && group.Name is DateTime day)
                return $"{day:yyyy-MM-dd} ({group.ItemCount}건)";
            return value?.ToString() ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>그룹이 오늘(로컬) 날짜면 true — 강조 색 판정용.</summary>
    public class IsTodayGroupConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-group or non-date input yields false. Comparing .Date against DateTime.Today
            // ignores the time of day within the group key.
            return value is CollectionViewGroup group
                   && group.Name is DateTime day
                   && day.Date == DateTime.Today;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
