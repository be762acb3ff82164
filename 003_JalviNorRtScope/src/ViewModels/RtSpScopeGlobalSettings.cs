/*
 * Holds the SP-Scope collection, chart, data-view and cursor options as bindable properties, each
 * written through the inherited SetField. Several setters normalize input before storing it:
 * integer ranges are clamped, the continue delay is clamped with NaN mapped to 0, a null or empty
 * X-axis mode becomes "Time" and a null cursor style becomes "Dashed". The cursor line style is
 * kept as a string rather than the CursorLineStyle enum, so any non-null text is accepted.
 */
using System;

namespace JalviNor.RtScope.ViewModels;

using Category    = System.ComponentModel.CategoryAttribute;
using Description = System.ComponentModel.DescriptionAttribute;
using DisplayName = System.ComponentModel.DisplayNameAttribute;

public class RtSpScopeGlobalSettings : ObservableObject
{
    /// <summary>
    /// Field initializers are the defaults and do not pass through the clamping setters, so they
    /// must already lie inside their ranges, for example 4 within 0..8 and 3 within 1..4.
    /// </summary>
    private double _spPeriodMs = 0.05;
    private int _spSampleCount = 2000;
    private bool _spContinuousRun;
    private double _spContinueDelaySec;
    private bool _spContinuousSaveEveryRun;
    private string _spXAxisMode = "Time";
    private bool _spPreviewVisible = true;
    private bool _spPreviewAutoY;
    private int _spVariableDecimalPlaces = 4;
    private int _spCursorLineWidth = 2;
    /// <summary>
    /// "Dashed" matches the name of CursorLineStyle.Dashed used by the analysis cursor settings.
    /// </summary>
    private string _spCursorLineStyle = "Dashed";
    private int _spCursorValueDecimalPlaces = 4;
    private int _spCursorTimeDecimalPlaces = 3;
    private bool _spCursorLabelBold = true;

    // -----------------------------------------------------------------------
    // Collection
    // -----------------------------------------------------------------------
    [Category("Collection")]
    [DisplayName("Period (ms)")]
    [Description("SP 수집 주기 — 0.05/0.1/0.2/0.5/1.0ms만 유효합니다. 툴바 Period 콤보와 같은 값입니다.")]
    public double SpPeriodMs
    {
        get => _spPeriodMs;
        // Stored unchanged; unlike the integer and delay setters, no clamp is applied here.
        set => SetField(ref _spPeriodMs, value);
    }

    [Category("Collection")]
    [DisplayName("Sample Count")]
    [Description("Duration 슬라이더의 내부값(샘플 수). 초 단위가 아니라 샘플 수로 저장해야 주기·채널 " +
                 "수가 바뀌어도 상한을 벗어나지 않습니다.")]
    public int SpSampleCount
    {
        get => _spSampleCount;
        // No range check is applied in this setter; the value is stored as given.
        set => SetField(ref _spSampleCount, value);
    }

    [Category("Collection")]
    [DisplayName("Continuous Run")]
    [Description("툴바의 Single/Continue와 같은 값입니다. 켜면 Stop을 누를 때까지 버스트를 계속 반복하며, " +
                 "회차마다 레코드를 남기지 않고 Stop 시점의 마지막 완료 회차만 저장합니다.")]
    public bool SpContinuousRun
    {
        get => _spContinuousRun;
        set => SetField(ref _spContinuousRun, value);
    }

    [Category("Collection")]
    [DisplayName("Continue Delay (sec)")]
    [Description("Continue에서 한 버스트가 끝난 뒤 다음 버스트를 시작하기까지 대기하는 시간(초, 0~600). " +
                 "0이면 곧바로 다음 회차로 이어갑니다.")]
    public double SpContinueDelaySec
    {
        get => _spContinueDelaySec;
        // Clamp(double) maps NaN to the lower bound, so NaN and -3 both store 0, and 900 stores
        // 600.
        set => SetField(ref _spContinueDelaySec, Clamp(value, 0, 600));
    }

    [Category("Collection")]
    [DisplayName("Continuous Save Every Run")]
    [Description("Continue에서 회차마다 레코드를 저장합니다. 끄면(기본) Stop 시점의 마지막 완료 회차 " +
                 "하나만 저장합니다. 켜면 Stop을 누를 때까지 레코드가 무한정 쌓이므로, 회차별 파형을 " +
                 "모두 남겨야 할 때만 사용하십시오.")]
    public bool SpContinuousSaveEveryRun
    {
        get => _spContinuousSaveEveryRun;
        set => SetField(ref _spContinuousSaveEveryRun, value);
    }

    // -----------------------------------------------------------------------
    // Chart
    // -----------------------------------------------------------------------
    [Category("Chart")]
    [DisplayName("X-Axis Mode")]
    [Description("차트 X축 표시 방식 — \"Time\"(초) 또는 \"Index\"(샘플 번호). " +
                 "툴바의 X축 토글과 같은 값입니다.")]
    public string SpXAxisMode
    {
        get => _spXAxisMode;
        // Null or empty falls back to "Time"; any other text, including values other than "Time"
        // or "Index", is stored as is.
        set => SetField(ref _spXAxisMode, string.IsNullOrEmpty(value) ? "Time" : value);
    }

    [Category("Chart")]
    [DisplayName("Preview Chart")]
    [Description("차트 위에 전체 파형 Preview를 표시할지 여부. 툴바의 Preview Chart 토글과 같은 값입니다.")]
    public bool SpPreviewVisible
    {
        get => _spPreviewVisible;
        set => SetField(ref _spPreviewVisible, value);
    }

    [Category("Chart")]
    [DisplayName("Preview Auto Y")]
    [Description("Preview 구간을 옮길 때 상세 차트의 Y축을 그 구간의 값 범위에 맞출지 여부.")]
    public bool SpPreviewAutoY
    {
        get => _spPreviewAutoY;
        set => SetField(ref _spPreviewAutoY, value);
    }

    // -----------------------------------------------------------------------
    // Data View
    // -----------------------------------------------------------------------
    [Category("Data View")]
    [DisplayName("Decimal Places")]
    [Description("Data View 그리드에 표시할 변수값 소수점 자릿수 (0~8).")]
    public int SpVariableDecimalPlaces
    {
        get => _spVariableDecimalPlaces;
        // Range 0..8, so 12 is stored as 8.
        set => SetField(ref _spVariableDecimalPlaces, Clamp(value, 0, 8));
    }

    // -----------------------------------------------------------------------
    // Cursor
    // -----------------------------------------------------------------------
    [Category("Cursor")]
    [DisplayName("Line Width")]
    [Description("커서 선 굵기 (1~5).")]
    public int SpCursorLineWidth
    {
        get => _spCursorLineWidth;
        // Range 1..5, so 0 is stored as 1.
        set => SetField(ref _spCursorLineWidth, Clamp(value, 1, 5));
    }

    [Category("Cursor")]
    [DisplayName("Line Style")]
    [Description("커서 선 스타일 (Solid / Dashed / DenselyDashed / Dotted).")]
    public string SpCursorLineStyle
    {
        get => _spCursorLineStyle;
        // Only null is replaced with "Dashed"; an empty string is kept, unlike SpXAxisMode.
        set => SetField(ref _spCursorLineStyle, value ?? "Dashed");
    }

    [Category("Cursor")]
    [DisplayName("Value Decimal Places")]
    [Description("SP Signals 그리드의 Cursor A/B/B-A 값 소수점 자릿수 (0~8).")]
    public int SpCursorValueDecimalPlaces
    {
        get => _spCursorValueDecimalPlaces;
        // Same bounds as SpVariableDecimalPlaces; -1 is stored as 0.
        set => SetField(ref _spCursorValueDecimalPlaces, Clamp(value, 0, 8));
    }

    [Category("Cursor")]
    [DisplayName("Time Decimal Places")]
    [Description("Cursor A/B 시간(초) 값의 소수점 자릿수 (1~4).")]
    public int SpCursorTimeDecimalPlaces
    {
        get => _spCursorTimeDecimalPlaces;
        // Range 1..4, so the stored value is never below 1.
        set => SetField(ref _spCursorTimeDecimalPlaces, Clamp(value, 1, 4));
    }

    [Category("Cursor")]
    [DisplayName("Label Bold")]
    [Description("Cursor A/B 시간 배지 글자를 굵게(Bold) 표시할지 여부.")]
    public bool SpCursorLabelBold
    {
        get => _spCursorLabelBold;
        set => SetField(ref _spCursorLabelBold, value);
    }

    // -----------------------------------------------------------------------
    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    /// <summary>
    /// Math.Max and Math.Min return NaN when either argument is NaN, so NaN is tested first and
    /// mapped to min instead of being stored.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => double.IsNaN(value) ? min : Math.Max(min, Math.Min(max, value));
}
