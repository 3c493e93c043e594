// Stand-in for WPF-UI's SystemThemeWatcher (the package is not served here): follows no theme.
using System.Windows;

namespace Wpf.Ui.Appearance;

public static class SystemThemeWatcher
{
    /// <summary>The real one keeps the window's theme in step with Windows; this one leaves it as it is.</summary>
    public static void Watch(Window window) { }
}
