namespace JalviNor.RtScope.ViewModels;

/// <summary>
/// Analysis 차트 종류.
/// </summary>
public enum AnalysisChartType
{
    /// <summary>
    /// The FFT chart uses frequency on X, which changes how cursor X badges are formatted.
    /// </summary>
    Waveform,
    XY,
    FFT
}

/// <summary>
/// 커서 선 스타일.
/// </summary>
public enum CursorLineStyle
{
    Solid,
    Dashed,
    DenselyDashed,
    Dotted
}

/// <summary>
/// 외부 트리거 감시 변수의 형.
/// Real은 실수 비교, Integer는 엄격한 정수 비교.
/// </summary>
public enum ExternalValueType
{
    /// <summary>
    /// Integer values are compared strictly, while Real values use floating-point comparison.
    /// </summary>
    Real,
    Integer
}

/// <summary>
/// 외부 트리거 비교 연산자.
/// </summary>
public enum ExternalCompareOp
{
    Greater,
    GreaterOrEqual,
    Equal,
    LessOrEqual,
    Less
}

/// <summary>
/// RtScopeTriggerMode and RtScopeTriggerSlope select how RT-Scope starts capturing.
/// </summary>
public enum RtScopeTriggerMode
{
    Internal,
    External
}

public enum RtScopeTriggerSlope
{
    Rising,
    Falling
}

/// <summary>
/// RT-Scope(MPU) 문서와 RT-Analysis 문서의 배치 방식.
/// </summary>
public enum RtDocumentLayoutMode
{
    /// <summary>같은 자리에 두 문서를 탭으로 겹쳐 둔다(기본).</summary>
    Tabbed,
    /// <summary>RT-Scope(MPU)를 왼쪽, RT-Analysis를 오른쪽에 나란히 펼친다.</summary>
    SideBySide
}
