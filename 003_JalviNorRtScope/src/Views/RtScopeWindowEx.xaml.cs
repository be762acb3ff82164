using JalviNor.RtScope.ViewModels;
using ScottPlot;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace JalviNor.RtScope.Views
{
    /// <summary>
    /// ComboBox(RT-Scope 변수 선택용) 아이템이 보관하는 Key-Value 페어(표시명용)
    /// </summary>
    public class RtSpVariableComboItem
    {
        public string Key { get; set; }             // 실제 값 (변수 이름)
        public string DisplayName { get; set; }     // 화면에 표시될 문자열
    }



    /// <summary>
    /// Cursor A/B 값 셀 표시용: 값(double)과 소수점 자릿수(int) 두 바인딩을 묶어
    /// "값.ToString("F{자릿수}")" 형태의 문자열을 만든다. 전역 설정 패널에서
    /// CursorValueDecimalPlaces를 바꾸면 전 시그널의 표시가 한 번에 바뀐다.
    /// </summary>
    public class SpValueFormatConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Fewer than two bindings, or a value that is not a boxed double, gives an empty cell
            // instead of throwing while bindings are still unresolved.
            if (values == null || values.Length < 2)
                return "";
            if (!(values[0] is double value))
                return "";
            // A missing or non-int decimal-place binding falls back to 4 places, matching the
            // global default.
            int places = values[1] is int p ? p : 4;
            // The binding culture picks the decimal separator; with 2 places, 1.23456 becomes
            // "1.23".
            return value.ToString("F" + places, culture);
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Display-only converter; the cell is never edited back into the value.
            throw new System.NotSupportedException();
        }
    }
}
