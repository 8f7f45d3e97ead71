/*
 * Sets up the Avalonia app: settings load once into a static property, and the saved theme is
 * applied before any window exists. In a desktop lifetime it creates the main window, and once
 * that window opens it passes the command-line arguments that are not options on as file paths.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using System.Linq;

namespace Pelvonor.ERechnung.Viewer;

public class App : Application
{
    /// <summary>Einstellungen (u. a. Design).</summary>
    public static AppSettings Settings { get; set; } = AppSettings.Load();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // --- Design anwenden (vor dem ersten Fenster) ---
        ApplyTheme(Settings.Theme);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            // Arguments starting with "--" count as options and are dropped, so ["--x", "a.xml"]
            // leaves ["a.xml"].
            var files = args.Where(a => !a.StartsWith("--", System.StringComparison.Ordinal)).ToList();
            var win = new MainWindow();
            desktop.MainWindow = win;
            // Files open only after the window's Opened event fires, not during startup.
            win.Opened += async (_, _) =>
            {
                if (files.Count > 0) await win.OpenPathsAsync(files);
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Wendet ein Erscheinungsbild an ("system" | "light" | "dark"). Reagiert live.</summary>
    public static void ApplyTheme(string mode)
    {
        // Without a running Application there is nothing to set, so the call returns without
        // effect.
        if (Current == null) return;
        // The match is exact and case-sensitive, so "Dark" falls through to Default.
        Current.RequestedThemeVariant = mode switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default, // folgt dem Betriebssystem
        };
    }
}
