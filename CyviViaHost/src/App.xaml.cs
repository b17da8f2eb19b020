/*
 * The desktop console's Application: App.xaml holds the brushes and the navigation style the
 * windows look up. OnStartup builds the main window; "--minimized" starts it hidden in the tray.
 */
using System.Windows;

namespace CyviVia.Host;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        bool startMinimized = e.Args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        var window = new MainWindow(startMinimized);
        MainWindow = window;
        if (!startMinimized) window.Show();
    }
}
