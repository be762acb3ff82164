/*
 * Holds the analysis document's chart and cursor display options as bindable properties, each
 * written through the inherited SetField. The numeric cursor setters clamp the value into a fixed
 * range first, so out-of-range input is stored as the nearest bound instead of being rejected. The
 * Category, DisplayName and Description attributes group and label the properties for a
 * property-grid style editor.
 */
using System;
using System.Windows.Input;

namespace JalviNor.RtScope.ViewModels;

using Category    = System.ComponentModel.CategoryAttribute;
using Description = System.ComponentModel.DescriptionAttribute;
using DisplayName = System.ComponentModel.DisplayNameAttribute;

public class RtAnalysisGlobalSettings : ObservableObject
{
    private bool _isSignalLabelVisible = true;

    // -----------------------------------------------------------------------
    // Chart
    // -----------------------------------------------------------------------
    [Category("Chart")]
    [DisplayName("Signal Label")]
    [Description("차트 내 시그널 이름 레이블(범례) 표시/숨김")]
    public bool IsSignalLabelVisible
    {
        get => _isSignalLabelVisible;
        set => SetField(ref _isSignalLabelVisible, value);
    }

    private int _cursorLineWidth = 2;
    private CursorLineStyle _cursorStyle = CursorLineStyle.Dashed;
    private int _cursorValueDecimalPlaces = 4;
    private int _cursorTimeDecimalPlaces = 3;
    private bool _cursorLabelBold = true;

    // -----------------------------------------------------------------------
    // Cursor (Δ Cursor 형상 — 차트별 오버라이드 없이 하나로 통합)
    // -----------------------------------------------------------------------
    [Category("Cursor")]
    [DisplayName("Line Width")]
    [Description("Δ Cursor 선 굵기 (1~5)")]
    public int CursorLineWidth
    {
        get => _cursorLineWidth;
        // Clamp runs before SetField, so setting 9 stores 5 and setting 0 stores 1.
        set => SetField(ref _cursorLineWidth, Clamp(value, 1, 5));
    }

    [Category("Cursor")]
    [DisplayName("Line Style")]
    [Description("Δ Cursor 선 스타일 (Solid / Dashed / DenselyDashed / Dotted)")]
    public CursorLineStyle CursorStyle
    {
        get => _cursorStyle;
        set => SetField(ref _cursorStyle, value);
    }

    [Category("Cursor")]
    [DisplayName("Value Decimal Places")]
    [Description("Δ Cursor 배지와 Hover Cross Line의 값 소수점 자릿수 (0~8). " +
                 "FFT 차트에서는 X축이 주파수(Hz)라 X 배지에도 이 자릿수가 쓰입니다.")]
    public int CursorValueDecimalPlaces
    {
        get => _cursorValueDecimalPlaces;
        // Range 0..8, so -2 is stored as 0.
        set => SetField(ref _cursorValueDecimalPlaces, Clamp(value, 0, 8));
    }

    [Category("Cursor")]
    [DisplayName("Time Decimal Places")]
    [Description("시간축 차트(Waveform · FFT 원신호)에서 Δ Cursor 배지와 Hover Cross Line에 표시되는 " +
                 "시간(초) 값의 소수점 자릿수 (1~4)")]
    public int CursorTimeDecimalPlaces
    {
        get => _cursorTimeDecimalPlaces;
        // The lower bound is 1, so the stored value never drops below one decimal place: 0 becomes
        // 1 and 7 becomes 4.
        set => SetField(ref _cursorTimeDecimalPlaces, Clamp(value, 1, 4));
    }

    [Category("Cursor")]
    [DisplayName("Label Bold")]
    [Description("Δ Cursor 라인의 위치 배지 및 Hover Cross Line의 배지 글자를 굵게(Bold) 표시할지 여부")]
    public bool CursorLabelBold
    {
        get => _cursorLabelBold;
        set => SetField(ref _cursorLabelBold, value);
    }

    /// <summary>
    /// Math.Min caps the value at max, then Math.Max raises it to min; if min were greater than max
    /// the result would be min.
    /// </summary>
    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
}
