using DevExpress.Xpf.Core;

namespace JalviNor.ErrorMap
{
    /// <summary>
    /// Manages the application theme for the ErrorMap plugin.
    /// </summary>
    public static class ThemeService
    {
        public const string Light = "Light";
        public const string Dark  = "Dark";

        public static string CurrentTheme { get; private set; } = Light;

        /// <summary>
        /// Stores the requested theme and sets the matching DevExpress
        /// application theme name.
        /// </summary>
        public static void Apply(string themeName)
        {
            // Any value other than Dark, null included, falls back to Light.
            CurrentTheme = themeName == Dark ? Dark : Light;

            ApplicationThemeHelper.ApplicationThemeName =
                CurrentTheme == Dark
                    ? "VS2019Dark"
                    : "Office2019Colorful";
        }
    }
}
