using System;
using System.Collections.Generic;

namespace JalviNor.RtScope.ViewModels
{
    // ------------------------------------------------------------------ 트리거

    /// <summary>
    /// RT-Scope 트리거 설정. Internal·External 조건을 한 화면에 두고
    /// Mode로 활성 쪽만 고른다.
    /// </summary>
    public class RtScopeTriggerSettings : ObservableObject
    {
        private bool _enabled;
        private RtScopeTriggerMode _mode;
        private RtScopeTriggerSlope _slope;
        private double _level;
        private bool _pretriggerEnabled;
        private double _pretriggerMs;
        private bool _pretriggerRequireFull;

        /// <summary>External 모드 조건</summary>
        public ExternalTriggerCondition External { get; } = new ExternalTriggerCondition();

        public RtScopeTriggerSettings()
        {
            // Any change inside the External condition is raised as a change of the External
            // property itself, so one binding or listener sees all edits.
            External.PropertyChanged += (_, __) => OnPropertyChanged(nameof(External));
        }

        /// <summary>트리거 활성화. false면 트리거 없이 수집한다.</summary>
        public bool Enabled
        {
            get => _enabled;
            set => SetField(ref _enabled, value);
        }

        /// <summary>Internal / External 선택(UI에서는 라디오로 표시)</summary>
        public RtScopeTriggerMode Mode
        {
            get => _mode;
            set
            {
                // Re-setting the same mode raises nothing, including the two radio flags.
                if (!SetField(ref _mode, value)) return;
                OnPropertyChanged(nameof(IsInternalMode));
                OnPropertyChanged(nameof(IsExternalMode));
            }
        }

        /// <summary>Internal 라디오 바인딩용</summary>
        public bool IsInternalMode
        {
            get => Mode == RtScopeTriggerMode.Internal;
            // Setting false does nothing, so unchecking one radio cannot change the mode; only
            // checking the other radio does.
            set { if (value) Mode = RtScopeTriggerMode.Internal; }
        }

        /// <summary>External 라디오 바인딩용</summary>
        public bool IsExternalMode
        {
            get => Mode == RtScopeTriggerMode.External;
            set { if (value) Mode = RtScopeTriggerMode.External; }
        }

        /// <summary>Internal 트리거 신호 채널 번호</summary>
        public int Channel
        {
            get => _channel;
            set => SetField(ref _channel, value);
        }
        private int _channel = 1;
        public RtScopeTriggerSlope Slope
        {
            get => _slope;
            set => SetField(ref _slope, value);
        }
        /// <summary>트리거 레벨</summary>
        public double Level
        {
            get => _level;
            set => SetField(ref _level, value);
        }

        /// <summary>프리트리거(Pre): 트리거 시점 이전 데이터 전시 사용 여부</summary>
        public bool PretriggerEnabled
        {
            get => _pretriggerEnabled;
            set => SetField(ref _pretriggerEnabled, value);
        }

        /// <summary>프리트리거: 트리거 이전에 표시할 시간(ms, 음수는 0으로)</summary>
        public double PretriggerMs
        {
            get => _pretriggerMs;
            // Negative input becomes 0. NaN passes through Math.Max unchanged.
            set => SetField(ref _pretriggerMs, Math.Max(0, value));
        }

        /// <summary>
        /// true면 트리거 시점 이전 데이터가 요청량만큼 모여야 한다.
        /// </summary>
        public bool PretriggerRequireFull
        {
            get => _pretriggerRequireFull;
            set => SetField(ref _pretriggerRequireFull, value);
        }

        // ---------------- 직렬화/호스트 지원 ----------------

        public static RtScopeTriggerSlope ParseSlope(string s) =>
            Enum.TryParse<RtScopeTriggerSlope>(s, out var v) ? v : RtScopeTriggerSlope.Rising;

        /// <summary>조건 전체(External 필드 포함)의 복사본. 측정이 UI 바인딩 원본을 직접 참조하지 않게 한다.</summary>
        public RtScopeTriggerSettings CloneCondition()
        {
            // Enabled is not copied, so the clone keeps the default false; only the condition
            // itself is copied.
            var c = new RtScopeTriggerSettings
            {
                Mode = Mode, Channel = Channel, Slope = Slope, Level = Level, PretriggerEnabled = PretriggerEnabled, PretriggerMs = PretriggerMs,
                PretriggerRequireFull = PretriggerRequireFull
            };
            // External is get-only, so its fields are copied in; a new instance is never assigned.
            c.External.CopyFrom(External);
            return c;
        }

        /// <summary>조건 전체 필드를 src에서 복사한다(External 필드 포함, External 변경은 "External" 속성 변경으로 통지된다).</summary>
        public void CopyConditionFrom(RtScopeTriggerSettings src)
        {
            if (src == null) return;
            // Enabled is left untouched. Each assignment raises its own notification, but only for
            // fields that actually change.
            Mode = src.Mode; Channel = src.Channel; Slope = src.Slope; Level = src.Level;
            PretriggerEnabled = src.PretriggerEnabled; PretriggerMs = src.PretriggerMs; PretriggerRequireFull = src.PretriggerRequireFull;
            // Keep this last so ValueType is applied before Compare and the "==" rule holds.
            External.CopyFrom(src.External);
        }
        public static RtScopeTriggerMode ParseMode(string s) =>
            Enum.TryParse<RtScopeTriggerMode>(s, out var v) ? v : RtScopeTriggerMode.Internal;

        /// <summary>Internal 한 줄 요약. 예: "CH1 ↑ 2.5000"</summary>
        public string BuildInternalSummary() =>
            $"CH{Channel} {(Slope == RtScopeTriggerSlope.Falling ? "↓" : "↑")} {Level:F4}";

        /// <summary>
        /// 현재 모드(Internal/External)에 맞는 한 줄 요약.
        /// 예: Internal → "CH1 ↑ 2.5000", External → "main_state == 1.0000"
        /// </summary>
        public string BuildConditionSummary() =>
            Mode == RtScopeTriggerMode.External ? External.BuildSummary() : BuildInternalSummary();
    }

    /// <summary>콤보 표시용 연산자 항목. <see cref="ExternalTriggerCondition.CompareOps"/> 참조</summary>
    public sealed class CompareOpItem
    {
        public ExternalCompareOp Op { get; set; }
        public string Display { get; set; }
    }

    /// <summary>
    /// 외부 트리거 조건: 변수명·인덱스·비교 연산자·기준값·폴링 주기.
    /// </summary>
    public class ExternalTriggerCondition : ObservableObject
    {
        private string _variableName = "";
        private ExternalValueType _valueType = ExternalValueType.Real;
        private bool _useIndex;
        private int _index;
        private ExternalCompareOp _compare = ExternalCompareOp.GreaterOrEqual;
        private double _value;

        /// <summary>변수명. 빈 값이면 외부 트리거 사용 불가</summary>
        public string VariableName
        {
            get => _variableName;
            set => SetField(ref _variableName, value);
        }

        /// <summary>정수/실수</summary>
        public ExternalValueType ValueType
        {
            get => _valueType;
            set
            {
                if (_valueType == value) return;
                // 실수는 "=="를 쓸 수 없으므로 먼저 허용 연산자로 옮긴다.
                if (value == ExternalValueType.Real && _compare == ExternalCompareOp.Equal)
                    Compare = ExternalCompareOp.GreaterOrEqual;
                // The early return above guarantees this set really changes the value, so
                // IsEqualAllowed is raised only on a real change.
                SetField(ref _valueType, value);
                OnPropertyChanged(nameof(IsEqualAllowed));
            }
        }

        /// <summary>정수일 때만 "==" 항목을 표시한다. 값 변경에 연동해 갱신된다.</summary>
        public bool IsEqualAllowed => ValueType == ExternalValueType.Integer;

        /// <summary>인덱스 접근 여부</summary>
        public bool UseIndex
        {
            get => _useIndex;
            set => SetField(ref _useIndex, value);
        }

        /// <summary>인덱스(음수는 0으로)</summary>
        public int Index
        {
            get => _index;
            set => SetField(ref _index, Math.Max(0, value));
        }

        /// <summary>비교 연산자</summary>
        public ExternalCompareOp Compare
        {
            get => _compare;
            set => SetField(ref _compare, value);
        }

        /// <summary>비교 기준값</summary>
        public double Value
        {
            get => _value;
            set => SetField(ref _value, value);
        }

        /// <summary>에지 검출 여부. 항상 true.</summary>
        public bool EdgeOnly => true;

        /// <summary>대기 제한 시간(초). 항상 0.</summary>
        public double TimeoutSec => 0;

        // --- 콤보·변환·요약 helper ---

        /// <summary>
        /// <see cref="ExternalTriggerCondition.CompareOps"/>의 표시 문자열. 목록에 없으면 enum 이름을 쓴다.
        /// </summary>
        public static string GetCompareDisplay(ExternalCompareOp op)
        {
            // Linear search is fine here because the table holds five fixed entries.
            foreach (var x in CompareOps) if (x.Op == op) return x.Display;
            return op.ToString();
        }

        /// <summary>
        /// 정수는 5종 전부, 실수는 "=="를 뺀 4종.
        /// </summary>
        public static IReadOnlyList<CompareOpItem> GetCompareOps(ExternalValueType valueType)
        {
            // Integer returns the shared static list itself; callers must not treat it as a fresh
            // copy.
            if (valueType == ExternalValueType.Integer) return CompareOps;
            // Capacity is 4, which is the five operators minus "==".
            var list = new List<CompareOpItem>(CompareOps.Count - 1);
            foreach (var c in CompareOps)
                if (c.Op != ExternalCompareOp.Equal) list.Add(c);
            return list;
        }

        public static ExternalValueType ParseValueType(string s) =>
            Enum.TryParse<ExternalValueType>(s, out var v) ? v : ExternalValueType.Real;

        public static ExternalCompareOp ParseCompareOp(string s) =>
            Enum.TryParse<ExternalCompareOp>(s, out var v) ? v : ExternalCompareOp.GreaterOrEqual;

        /// <summary>조건 복제</summary>
        public ExternalTriggerCondition Clone() => new ExternalTriggerCondition
        {
            VariableName = VariableName,
            ValueType = ValueType,
            UseIndex = UseIndex,
            Index = Index,
            Compare = Compare,
            Value = Value,
            PollIntervalMs = PollIntervalMs
        };

        /// <summary>다른 조건의 내용을 이 인스턴스로 복사(바인딩 UI용).</summary>
        public void CopyFrom(ExternalTriggerCondition src)
        {
            if (src == null) return;
            VariableName = src.VariableName;
            // ValueType has to be copied before Compare; in the reverse order, a Real type
            // arriving after an Integer "==" would move Compare to ">=".
            ValueType = src.ValueType;
            UseIndex = src.UseIndex;
            Index = src.Index;
            Compare = src.Compare;
            Value = src.Value;
            PollIntervalMs = src.PollIntervalMs;
        }

        /// <summary>조건 한 줄 요약. 예: "main_state == 1.0000"</summary>
        public string BuildSummary()
        {
            // Blank or null names are shown as a placeholder; other names are trimmed for display
            // only, and the stored name is not changed.
            string name = string.IsNullOrWhiteSpace(VariableName) ? "(변수 없음)" : VariableName.Trim();
            // With an index, the summary reads like "main_state(3) >= 1.0000".
            string target = UseIndex ? $"{name}({Index})" : name;
            return $"{target} {GetCompareDisplay(Compare)} {Value:F4}";
        }

        /// <summary>
        /// This order is the combo order, and GetCompareDisplay resolves through it. Any operator
        /// added to the enum but not listed here is displayed by its enum name.
        /// </summary>
        public static readonly IReadOnlyList<CompareOpItem> CompareOps = new[]
        {
            new CompareOpItem { Op = ExternalCompareOp.Greater, Display = ">" },
            new CompareOpItem { Op = ExternalCompareOp.GreaterOrEqual, Display = ">=" },
            new CompareOpItem { Op = ExternalCompareOp.Equal, Display = "==" },
            new CompareOpItem { Op = ExternalCompareOp.LessOrEqual, Display = "<=" },
            new CompareOpItem { Op = ExternalCompareOp.Less, Display = "<" },
        };

        // 조건 폴링 주기(ms, 1~1000).
        private int _pollIntervalMs = 20;  // 기본: 20ms
        public int PollIntervalMs
        {
            get => _pollIntervalMs;
            // Clamped into the range 1..1000: 0 becomes 1 and 5000 becomes 1000.
            set => SetField(ref _pollIntervalMs, Math.Max(1, Math.Min(1000, value)));
        }
    }
}
