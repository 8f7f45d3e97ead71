using System.Text.Json;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>Einstellungen des Viewers als JSON-Datei im Anwendungsdatenordner des Benutzers.</summary>
public sealed class AppSettings
{
    /// <summary>Pfad der Einstellungsdatei; Tests setzen ihn auf einen temporären Ordner.</summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Pelvonor", "E-Rechnung-Viewer", "settings.json");

    /// <summary>"auto" (folgt dem System), "light" oder "dark".</summary>
    public string Theme { get; set; } = "auto";
    /// <summary>Zuletzt geöffnete Dateien, die neueste zuerst.</summary>
    public List<string> Recent { get; set; } = new();
    public string? LastDirectory { get; set; }

    /// <summary>Liest die Einstellungen; eine fehlende oder unlesbare Datei ergibt die Vorgaben.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Setzt den Pfad an den Anfang der Liste (ohne Doppelte) und merkt seinen Ordner.</summary>
    public void AddRecent(string path)
    {
        var full = Path.GetFullPath(path);
        Recent.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, full);
        LastDirectory = Path.GetDirectoryName(full);
    }
}
