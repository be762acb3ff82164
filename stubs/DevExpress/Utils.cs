// STAND-IN for DevExpress.Utils (not served here).
namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        True,
        False,
        Default,
    }
}
