using System.Threading;

namespace JalviNor.RtScope.Services;

/// <summary>
/// 외부 트리거 결과.
/// </summary>
public enum ExternalTriggerOutcome
{
    /// <summary>
    /// 조건을 만족해 FunctionRun이 호출되었다.
    /// </summary>
    Fired,
    /// <summary>
    /// UI의 타임아웃이 경과해 포기했다.
    /// </summary>
    Timeout,
    /// <summary>
    /// 감시가 중단되어 멈추었다.
    /// </summary>
    Cancelled,
    /// <summary>
    /// 변수 읽기 오류로 멈추었다.
    /// </summary>
    ReadError
}
