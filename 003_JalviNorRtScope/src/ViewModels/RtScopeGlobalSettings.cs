using System.ComponentModel;
using System;

namespace JalviNor.RtScope.ViewModels
{
    /// <summary>
    /// RT-Scope Global Settings — 그룹(Category)별로 분류된 전역 설정.
    /// 측정 Duration·차트·커서·Data View 표시 옵션을 담는다.
    /// PropertyGrid에 그대로 바인딩되며 그룹명은 [Category] 어트리뷰트로 지정한다.
    /// </summary>
    public class RtScopeGlobalSettings : ObservableObject
    {
        private double _duration = 1.0;
        /// <summary>측정 Duration(초, 0보다 커야 함)</summary>
        [Category("Measurements")]
        [DisplayName("Duration (sec)")]
        [Description("데이터 수집 시간 (초 단위, 소수점 3자리까지 유효)")]
        public double Duration
        {
            get => _duration;
            // Zero or negative input is silently ignored and the previous Duration stays, with no
            // change notification.
            set { if (value > 0) SetField(ref _duration, value); }
        }

        private double _dcPeriodMs = 1.0;
        /// <summary>
        /// DC 수집 주기(ms). <b>1 / 0.5 / 0.25만 유효</b> — 그 외 값은 가까운 쪽으로 맞춘다.
        /// 주기를 절반으로 줄이면 같은 Duration에 <b>2배 많은 샘플</b>이 쌓인다.
        /// </summary>
        [Category("Measurements")]
        [DisplayName("DC Period (ms)")]
        [Description("DC 샘플링 주기(ms). 1 / 0.5 / 0.25만 유효하며 그 외 값은 가까운 쪽으로 맞춰집니다. " +
                     "주기를 절반으로 줄이면 같은 Duration에 두 배의 샘플이 쌓이고, " +
                     "링버퍼·폴당 읽기 상한도 함께 두 배로 늘어납니다. " +
                     "컨트롤러 사이클이 받쳐주지 않으면 요청보다 큰 주기로 반올림되며, 그 경우 상태줄에 실제 주기가 표시됩니다. " +
                     "다음 Start부터 적용됩니다.")]
        public double DcPeriodMs
        {
            get => _dcPeriodMs;
            // Snaps to the nearest valid period, using midpoints 0.375 and 0.75: 0.3 becomes 0.25,
            // 0.6 becomes 0.5, and 2.0 becomes 1.0. Because NaN fails both comparisons, it becomes
            // 1.0.
            set => SetField(ref _dcPeriodMs, value <= 0.375 ? 0.25 : value <= 0.75 ? 0.5 : 1.0);
        }

        private bool _continuousRun = false;
        /// <summary>
        /// 툴바의 Single/Continue 버튼과 같은 값. true면 Stop까지 측정을 반복한다.
        /// </summary>
        [Category("Measurements")]
        [DisplayName("Continuous Run")]
        [Description("툴바의 Single/Continue와 같은 값입니다. 켜면 Stop을 누를 때까지 측정을 계속 반복하며, 회차마다 레코드를 남기지 않고 Stop 시점의 마지막 완료 회차만 저장합니다.")]
        public bool ContinuousRun { get => _continuousRun; set => SetField(ref _continuousRun, value); }

        private bool _continuousSaveEveryRun = false;
        /// <summary>
        /// 연속측정에서 회차마다 레코드를 저장할지. 기본(false)은 <b>Stop 시점의 마지막 완료 회차 1건만</b>
        /// 저장하는 것이다 — 회차별 기록이 필요할 때만 켠다.
        /// </summary>
        [Category("Measurements")]
        [DisplayName("Continuous Save Every Run")]
        [Description("Continue에서 회차마다 레코드를 저장합니다. " +
                     "끄면(기본) Stop 시점의 마지막 완료 회차 하나만 저장합니다. " +
                     "켜면 Stop을 누를 때까지 레코드가 무한정 쌓이므로, 회차별 파형을 모두 남겨야 할 때만 사용하십시오.")]
        public bool ContinuousSaveEveryRun { get => _continuousSaveEveryRun; set => SetField(ref _continuousSaveEveryRun, value); }

        private bool _isSignalLabelVisible = true;
        /// <summary>차트 내 시그널 이름 레이블 표시/숨김</summary>
        [Category("Chart")]
        [DisplayName("Signal Label")]
        [Description("차트 내 시그널 이름 레이블 표시/숨김")]
        public bool IsSignalLabelVisible
        {
            get => _isSignalLabelVisible;
            set => SetField(ref _isSignalLabelVisible, value);
        }

        // ---- Cursor ----

        private int _cursorLineWidth = 2;
        /// <summary>Primary Cursor AB 라인 굵기(1~5)</summary>
        [Category("Cursor")]
        [DisplayName("Line Width")]
        [Description("커서 선 굵기 (1~5)")]
        public int CursorLineWidth
        {
            get => _cursorLineWidth;
            // Out-of-range input is clamped, not rejected; 9 is stored as 5.
            set => SetField(ref _cursorLineWidth, Clamp(value, 1, 5));
        }

        private CursorLineStyle _cursorStyle = CursorLineStyle.Dashed;
        /// <summary>Primary Cursor AB 라인 스타일</summary>
        [Category("Cursor")]
        [DisplayName("Line Style")]
        [Description("커서 선 스타일 (Solid / Dashed / DenselyDashed / Dotted)")]
        public CursorLineStyle CursorStyle
        {
            get => _cursorStyle;
            set => SetField(ref _cursorStyle, value);
        }

        private int _cursorValueDecimalPlaces = 4;
        /// <summary>Cursor A/B 값 셀 표시 소수점 자릿수(0~8). 전역 단일 설정</summary>
        [Category("Cursor")]
        [DisplayName("Value Decimal Places")]
        [Description("Signal Configuration 그리드의 Cursor A/B/B-A 값 소수점 자릿수 (0~8)")]
        public int CursorValueDecimalPlaces
        {
            get => _cursorValueDecimalPlaces;
            // Values above 8 are clamped to 8, which keeps the "F" format in
            // SpValueFormatConverter within its range.
            set => SetField(ref _cursorValueDecimalPlaces, Clamp(value, 0, 8));
        }

        private int _cursorTimeDecimalPlaces = 3;
        /// <summary>Cursor 시간(초) 표기 소수점 자릿수(1~4). 라벨 배지·Cross Line 배지 모두에 적용</summary>
        [Category("Cursor")]
        [DisplayName("Time Decimal Places")]
        [Description("Cursor A/B 라인 및 Hover Cross Line에 표시되는 시간(초) 값의 소수점 자릿수 (1~4)")]
        public int CursorTimeDecimalPlaces
        {
            get => _cursorTimeDecimalPlaces;
            // The lower bound is 1, so the time badge always shows at least one decimal place.
            set => SetField(ref _cursorTimeDecimalPlaces, Clamp(value, 1, 4));
        }

        private bool _cursorLabelBold = true;
        /// <summary>Cursor 라벨 배지 글자 굵기. true=Bold, false=Normal. 라벨 배지·Cross Line 배지 모두에 적용</summary>
        [Category("Cursor")]
        [DisplayName("Label Bold")]
        [Description("Cursor A/B 라인의 시간 배지 및 Hover Cross Line의 시간/값 배지 글자를 굵게(Bold) 표시할지 여부")]
        public bool CursorLabelBold
        {
            get => _cursorLabelBold;
            set => SetField(ref _cursorLabelBold, value);
        }

        private int _variableDecimalPlaces = 4;
        /// <summary>Data View 그리드의 변수값 소수점 자릿수(0~8).</summary>
        [Category("Data View")]
        [DisplayName("Decimal Places")]
        [Description("Data View 그리드에 표시할 변수값 소수점 자릿수 (0~8)")]
        public int VariableDecimalPlaces
        {
            get => _variableDecimalPlaces;
            set => SetField(ref _variableDecimalPlaces, Clamp(value, 0, 8));
        }

        /// <summary>
        /// Assumes min &lt;= max; when value is inside the range it is returned unchanged.
        /// </summary>
        private static int Clamp(int value, int min, int max) =>
            Math.Max(min, Math.Min(max, value));

        /// <summary>enum 문자열 → CursorLineStyle. 인식 실패 시 Dashed 반환</summary>
        public static CursorLineStyle ParseCursorLineStyle(string s) =>
            Enum.TryParse<CursorLineStyle>(s, out var r) ? r : CursorLineStyle.Dashed;
    }
}
