/*
 * Persists the view mode, tile size and sort choices as indented JSON in a per-user local
 * application data file. Load falls back to defaults when the file is absent, unreadable, or
 * deserializes to null, and Save silently ignores any failure.
 */
using System.IO;
using System.Text.Json;

namespace SELVEZO.CleanUninstaller.Services;

public sealed class UiSettings
{
    public string ViewMode { get; set; } = "List";
    public string TileSize { get; set; } = "Medium";
    public string SortField { get; set; } = "Name";
    public bool SortDescending { get; set; }
}

public static class UiSettingsService
{
    /// <summary>
    /// The path is recomputed on every access rather than cached.
    /// </summary>
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVEZO Clean Uninstaller", "ui-settings.json");

    public static UiSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new UiSettings();
            }
        }
        catch { }

        return new UiSettings();
    }

    public static void Save(UiSettings settings)
    {
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
