using System.Diagnostics;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>Angaben zum Programm und das Öffnen externer Links.</summary>
public static class CompanyInfo
{
    /// <summary>Die Version, die auch das Hauptfenster zeigt.</summary>
    public static string Version => MainWindow.VersionString;

    /// <summary>Übergibt eine URL oder mailto:-Adresse an das Öffnen-Programm des Systems.</summary>
    public static void OpenExternal(string target)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else
                Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", target);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Kein Öffnen-Programm vorhanden: der Link bleibt ohne Wirkung, das Fenster läuft weiter.
        }
    }
}
