using Avalonia;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Pelvonor.ERechnung.Viewer;

[assembly: AvaloniaTestApplication(typeof(Pelvonor.ERechnung.Viewer.Tests.TestApp))]

namespace Pelvonor.ERechnung.Viewer.Tests;

/// <summary>Das echte App-Objekt, headless; die Einstellungen liegen in einem temporären Ordner.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        AppSettings.FilePath = Path.Combine(Path.GetTempPath(), "pelvonor-tests-" + Guid.NewGuid().ToString("N"), "settings.json");
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            // Avalonia's own storage provider, so a test can hand real files to drag and drop.
            .UseManagedSystemDialogs()
            .WithInterFont();
    }

    /// <summary>Voller Pfad einer Beispieldatei aus Samples/.</summary>
    public static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "Samples", name);
}
