/*
 * Holds the application-wide document layout choice as a bindable setting and converts its string
 * form back to the enum. ParseDocumentLayoutMode uses case-sensitive Enum.TryParse, so text such
 * as "sidebyside" falls back to Tabbed.
 */
namespace JalviNor.RtScope.ViewModels;

using Category = System.ComponentModel.CategoryAttribute;
using Description = System.ComponentModel.DescriptionAttribute;
using DisplayName = System.ComponentModel.DisplayNameAttribute;

public class RtGlobalAppSettings : ObservableObject
{
    /// <summary>
    /// Tabbed is the default and also the parse fallback, so both paths agree.
    /// </summary>
    private RtDocumentLayoutMode _documentLayoutMode = RtDocumentLayoutMode.Tabbed;

    // -----------------------------------------------------------------------
    // Layout
    // -----------------------------------------------------------------------
    [Category("Layout")]
    [DisplayName("Layout Mode")]
    [Description("RT-Scope(MPU)와 RT-Analysis를 한 자리에 탭으로 겹쳐 둘지(Tabbed), " +
                 "좌우로 나란히 펼칠지(SideBySide) 정합니다. 화면이 뜰 때 한 번 구성되므로 " +
                 "프로그램을 다시 시작해야 적용됩니다.")]
    public RtDocumentLayoutMode DocumentLayoutMode
    {
        get => _documentLayoutMode;
        set => SetField(ref _documentLayoutMode, value);
    }

    /// <summary>문자열을 RtDocumentLayoutMode 로 변환. 알 수 없는 값은 Tabbed.</summary>
    public static RtDocumentLayoutMode ParseDocumentLayoutMode(string s)
        => System.Enum.TryParse(s, out RtDocumentLayoutMode m) ? m : RtDocumentLayoutMode.Tabbed;
}
