/*
 * Sets the Light theme in ThemeService at startup, then runs the base WPF startup.
 */
using System.Windows;
using JalviNor.ErrorMap;

namespace FendeLinAppErrorMap
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Apply launch theme (Light).
            ThemeService.Apply("Light");
            base.OnStartup(e);
        }
    }
}
