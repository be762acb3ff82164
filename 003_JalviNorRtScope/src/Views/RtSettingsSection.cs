namespace JalviNor.RtScope.Views;

/// <summary>
/// Settings 다이얼로그의 섹션.
/// Global은 화면 배치 항목, RtScope/SpScope/Analysis는 각 문서의 표시·동작 설정을 담는다.
/// </summary>
public enum RtSettingsSection
{
    /// <summary>
    /// Global holds screen layout items, and each other section holds the settings of one document.
    /// </summary>
    Global,
    RtScope,
    SpScope,
    Analysis
}
