using JalviNor.ErrorMap.Services;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalviNor.ErrorMap.Converters
{
    /// <summary>
    /// WPF value converter that formats a double to a string using the
    /// decimal precision configured in GlobalSettings (ParamDecimalPlaces).
    /// </summary>
    public class ErrorMapDecimalConverter : IValueConverter
    {
        /// <summary>Double → formatted string using configured decimal places.</summary>
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Non-double values pass through unchanged, so the converter can sit on mixed
            // bindings.
            if (value is double d)
            {
                // Read on every conversion, so a change to the decimal setting shows on the next
                // refresh; for example 1.23456 with 3 places gives "1.235".
                int decimals = ErrorMapConfigService.Instance.GetGlobalSettings().ParamDecimalPlaces;
                return d.ToString($"F{decimals}", culture);
            }
            return value;
        }

        /// <summary>String → double, used when user commits an edit in the grid.</summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            if (value is string s)
            {
                // The binding culture is read without group separators first, so in a culture
                // using a comma as decimal separator "1.5" is not read as 15 but falls through to
                // the invariant parse, while "1,5" reads as 1.5; grouped input such as "1.000,5"
                // is read with the culture's separators last.
                s = s.Trim();
                // Parse with binding culture first; fall back to InvariantCulture so
                // users can type either locale-style ("1,5") or invariant ("1.5").
                if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, culture, out double r)) return r;
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out r)) return r;
                if (double.TryParse(s, NumberStyles.Any, culture, out r)) return r;
            }
            // Input that cannot be parsed yields no value.
            return DependencyProperty.UnsetValue;
        }
    }
}
