using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalviNor.RtScope.Services;

/// <summary>
/// 측정 액션 실행기.
/// 측정(MPU 버퍼·SP 수집)을 한 번 실행하고 완료까지 기다린다. 레코드 저장·그래프 갱신은
/// 알지 못한다.
/// </summary>
internal interface IScopeMeasurementRunner
{
    /// <summary>UI에 노출할 이름 (예: "RT-Scope(MPU)").</summary>
    string DisplayName { get; }

    /// <summary>지금 측정 중이면 true.</summary>
    bool IsBusy { get; }

    /// <summary>
    /// 지금 실행할 수 있으면 true, 아니면 사유를 reason에 담아 false.
    /// </summary>
    bool CanStart(out string reason);

    /// <summary>
    /// durationSec 동안 측정 1회 실행 후 완료까지 대기.
    /// 성공해 수집을 시작했으면 true, 시작하지 못하면 false.
    /// </summary>
    /// <param name="onStarted">
    /// 측정을 시작한 직후, 완료를 기다리기 전에 호출된다.
    /// </param>
    Task<bool> RunOnceAsync(double durationSec, Action? onStarted, CancellationToken ct);

    /// <summary>진행 중 측정 중단 요청.</summary>
    void RequestStop();
}
