/*
 * Starts the Avalonia desktop application with platform detection, the Inter font and trace
 * logging.
 */
using Avalonia;

namespace Pelvonor.ERechnung.Viewer;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
