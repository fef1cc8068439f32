// Plain stand-in for ControlzEx.Theming (not served by the registry): the stand-in holds no
// themes, so changing an element's theme leaves it as it is.
using System.Windows;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public void ChangeTheme(FrameworkElement frameworkElement, string themeName, bool highContrast)
        {
        }
    }
}
