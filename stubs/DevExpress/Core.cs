// STAND-IN for DevExpress.Xpf.Core (not served here): plain WPF types with the members the views call.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Core
{
    public class ThemedWindow : Window
    {
    }

    public class SimpleButton : Button
    {
    }

    /// <summary>Hands on to System.Windows.MessageBox.</summary>
    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
            => MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
    }

    /// <summary>Keeps the chosen theme name; the stand-in has no theme resources to load.</summary>
    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }
}
