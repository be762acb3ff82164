/*
 * Reformats numeric strings to four decimal places for display, so "1.5" shows as "1.5000". Empty
 * or unparsable text and non-string values pass through unchanged, and edited values go back
 * untouched.
 */
using System.Globalization;
using System.Windows.Data;

namespace JalviNor.ErrorMap.Views
{
    public class PosDoubleF4Converter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string s && !string.IsNullOrEmpty(s) &&
                double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                return d.ToString("F4", CultureInfo.InvariantCulture);
            return value;
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => value;
    }
}
