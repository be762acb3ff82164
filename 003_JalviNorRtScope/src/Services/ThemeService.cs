/*
 * Switches the application between a light and a dark DevExpress theme and remembers which one is
 * active.
 */
using DevExpress.Xpf.Core;

namespace JalviNor.RtScope.Services {
    /// <summary>
    /// Manages application theme (light/dark) using DevExpress themes.
    /// </summary>
    public static class ThemeService {
        public const string Light = "Light";
        public const string Dark = "Dark";

        public static string CurrentTheme { get; private set; } = Light;

        public static void Apply(string themeName) {
            // Any name other than "Dark", including null or different casing, falls back to Light.
            CurrentTheme = themeName == Dark ? Dark : Light;

            string themeBase = CurrentTheme == Dark ? "VS2019Dark" : "Office2019Colorful";
            ApplicationThemeHelper.ApplicationThemeName = themeBase;
        }
    }
}
