using System;

namespace JalviNor.RtScope.ViewModels
{
    /// <summary>
    /// 측정 주체.
    /// MPU = 컨트롤러 DC 수집, SP = 버스트 수집.
    /// </summary>
    public enum MeasurementTarget
    {
        MPU,
        SP,
    }

    /// <summary>Step이 수행하는 동작. 측정은 Target이 따로 정한다.</summary>
    public enum MeasurementActionType
    {
        /// <summary>프로그램 버퍼 실행</summary>
        RunBuffer,
    }

    /// <summary>
    /// Measurement Sequence의 Step 1개.
    /// 측정 설정과 실행 동작(<see cref="ActionType"/>)을 함께 담는다.
    /// </summary>
    public class MeasurementStep : ObservableObject
    {
        private bool _isEnabled = true;
        private string _name = "";
        private int _repeatCount = 1;
        private double _repeatDelaySec = 1.0;

        private MeasurementTarget _target = MeasurementTarget.MPU;
        private double _durationSec = 5.0;

        private MeasurementActionType _actionType = MeasurementActionType.RunBuffer;
        // 기본 버퍼 번호 0 — 제어기별 유효 범위 판정은 실행 시점에 한다.
        private int _bufferIndex = 0;
        private bool _useLabel = false;
        private string _label = "";

        /// <summary>사용 여부. 꺼둔 Step은 건너뛴다.</summary>
        [System.ComponentModel.Category("1. 공통")]
        [System.ComponentModel.DisplayName("사용")]
        [System.ComponentModel.Description("꺼두면 이번 실행에서 이 Step을 건너뜁니다. 목록의 체크박스와 같은 값입니다.")]
        public bool IsEnabled { get => _isEnabled; set { if (SetField(ref _isEnabled, value)) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>Step 이름(UI 표시용). 비워두면 설정 내용으로 요약한다.</summary>
        [System.ComponentModel.Category("1. 공통")]
        [System.ComponentModel.DisplayName("이름")]
        [System.ComponentModel.Description("목록에 표시할 이름. 비워두면 설정 내용으로 자동 요약합니다.")]
        public string Name { get => _name; set { if (SetField(ref _name, value ?? "")) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>이 Step을 실행할 횟수(1~1000). 목록 전체의 반복과 곱해진다.</summary>
        [System.ComponentModel.Category("1. 공통")]
        [System.ComponentModel.DisplayName("반복 횟수")]
        [System.ComponentModel.Description("이 Step을 몇 번 반복할지(1~1000). 목록 전체의 반복과 곱해집니다.")]
        public int RepeatCount { get => _repeatCount; set { if (SetField(ref _repeatCount, Clamp(value, 1, 1000))) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>이 Step 반복 사이 대기(초, 0~600).</summary>
        [System.ComponentModel.Category("1. 공통")]
        [System.ComponentModel.DisplayName("반복 간 대기 (sec)")]
        [System.ComponentModel.Description("한 회차가 끝난 뒤 다음 회차를 시작하기까지 기다리는 시간(0~600).")]
        public double RepeatDelaySec { get => _repeatDelaySec; set => SetField(ref _repeatDelaySec, Clamp(value, 0.0, 600.0)); }

        /// <summary>측정 주체.</summary>
        [System.ComponentModel.Category("2. 측정")]
        [System.ComponentModel.DisplayName("측정 주체")]
        [System.ComponentModel.Description("MPU = RT-Scope(MPU)의 DC 수집, SP = RT-Scope(SP)의 버스트 수집. 신호 구성·주기·트리거는 해당 탭의 현재 설정을 그대로 씁니다.")]
        public MeasurementTarget Target { get => _target; set { if (SetField(ref _target, value)) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>측정 길이(초, 0.001~3600). 탭의 Duration 대신 이 값으로 수집한다.</summary>
        [System.ComponentModel.Category("2. 측정")]
        [System.ComponentModel.DisplayName("측정 길이 (sec)")]
        [System.ComponentModel.Description("이 Step의 측정 길이. 탭의 Duration 대신 이 값을 씁니다(탭 설정은 바뀌지 않습니다). SP는 주기로 나눠 샘플 수로 환산하며, 상한을 넘으면 상한까지만 수집됩니다.")]
        public double DurationSec { get => _durationSec; set => SetField(ref _durationSec, Clamp(value, 0.001, 3600.0)); }

        /// <summary>실행할 동작 종류. 측정은 <see cref="Target"/>이 따로 정한다.
        /// 화면에서는 숨긴다.</summary>
        [System.ComponentModel.Browsable(false)]
        public MeasurementActionType ActionType { get => _actionType; set { if (SetField(ref _actionType, value)) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>프로그램 버퍼 번호(0 이상). 제어기별 유효 범위는 실행 시점 검증에서 적용한다.</summary>
        [System.ComponentModel.Category("3. 동작 — RunBuffer")]
        [System.ComponentModel.DisplayName("Buffer #")]
        [System.ComponentModel.Description("실행할 프로그램 버퍼 번호. 제어기가 지원하는 범위를 벗어나면 실행 시점에 걸러집니다.")]
        public int BufferIndex { get => _bufferIndex; set { if (SetField(ref _bufferIndex, Math.Max(0, value))) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>레이블 사용 여부.
        /// 꺼두면 Label에 값이 남아 있어도 무시하고, 버퍼 시작 지점부터 실행한다.</summary>
        [System.ComponentModel.Category("3. 동작 — RunBuffer")]
        [System.ComponentModel.DisplayName("Label 사용")]
        [System.ComponentModel.Description("끄면 아래 Label에 값이 남아 있어도 무시하고 버퍼 시작 지점부터 실행합니다.")]
        public bool UseLabel { get => _useLabel; set => SetField(ref _useLabel, value); }

        /// <summary>UseLabel이 켜졌을 때 쓰는 실행 레이블 이름.</summary>
        [System.ComponentModel.Category("3. 동작 — RunBuffer")]
        [System.ComponentModel.DisplayName("Label")]
        [System.ComponentModel.Description("실행을 시작할 레이블 이름.")]
        public string Label { get => _label; set => SetField(ref _label, value ?? ""); }

        // --- 요약/복제/enum 해석 ---

        private int _stepNumber;

        /// <summary>카드 표시용 번호(1부터).</summary>
        [System.ComponentModel.Browsable(false)]
        public int StepNumber { get => _stepNumber; internal set { if (SetField(ref _stepNumber, value)) OnPropertyChanged(nameof(DisplaySummary)); } }

        /// <summary>카드 표시용 한 줄 요약. 예: "S1  Buffer 0 ×2  (MPU)"</summary>
        [System.ComponentModel.Browsable(false)]
        public string DisplaySummary
        {
            get
            {
                string prefix = StepNumber > 0 ? $"S{StepNumber}  " : "";
                // A non-blank name replaces the buffer and repeat details entirely.
                if (!string.IsNullOrWhiteSpace(Name)) return $"{prefix}{Name}  ({Target})";
                // The repeat marker appears only above 1, as in "S1  Buffer 0 ×2  (MPU)".
                string repeat = RepeatCount > 1 ? $" ×{RepeatCount}" : "";
                return $"{prefix}Buffer {BufferIndex}{repeat}  ({Target})";
            }
        }

        /// <summary>Step 복제</summary>
        public MeasurementStep Clone() => new MeasurementStep
        {
            IsEnabled = IsEnabled,
            Name = Name,
            RepeatCount = RepeatCount,
            RepeatDelaySec = RepeatDelaySec,
            Target = Target,
            DurationSec = DurationSec,
            ActionType = ActionType,
            BufferIndex = BufferIndex,
            UseLabel = UseLabel,
            Label = Label
        };

        public static MeasurementTarget ParseTarget(string s) =>
            Enum.TryParse<MeasurementTarget>(s, true, out var v) ? v : MeasurementTarget.MPU;

        public static MeasurementActionType ParseActionType(string s) =>
            Enum.TryParse<MeasurementActionType>(s, out var v) ? v : MeasurementActionType.RunBuffer;

        /// <summary>저장/복원된 ActionType 문자열을 소비자 해석 전 명시적으로 판정한다.</summary>
        public static bool IsSupportedActionType(string s) =>
            string.IsNullOrWhiteSpace(s) ||
            Enum.TryParse<MeasurementActionType>(s, out _);

        private static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
        /// <summary>
        /// NaN maps to min, because Math.Max and Math.Min would otherwise pass NaN straight
        /// through.
        /// </summary>
        private static double Clamp(double v, double min, double max) => double.IsNaN(v) ? min : Math.Max(min, Math.Min(max, v));
    }
}
