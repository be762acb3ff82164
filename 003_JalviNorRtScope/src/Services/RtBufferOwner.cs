using System.Collections.Concurrent;

namespace JalviNor.RtScope.Services;

/// <summary>컨트롤러 응답 버퍼의 점유자.</summary>
public enum RtBufferOwner
{
    /// <summary>RT-Scope (MPU 수집).</summary>
    RT,
    /// <summary>SP-Scope (SP 수집).</summary>
    SP
}
