namespace JalviNor.RtScope.Services;

/// <summary>
/// Analysis 차트에 넣을 수 있는 수집 기록의 출처.
/// RT-Scope(MPU)와 SP-Scope(SP)가 같은 인터페이스로 노출된다.
/// </summary>
public enum AnalysisRecordSource
{
    /// <summary>
    /// Lets Analysis accept records from both scopes through the single IAnalysisRecord interface.
    /// </summary>
    Mpu,
    Sp
}
