/*
 * Round-trips UiSettingsService through its real settings file under local app data. The
 * constructor keeps the existing file's text, and Dispose writes it back or deletes the file if
 * none existed, so the user's saved settings are left as they were.
 */
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _file = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVEZO Clean Uninstaller", "ui-settings.json");
    private readonly string? _saved;

    public SettingsTests() => _saved = File.Exists(_file) ? File.ReadAllText(_file) : null;

    public void Dispose()
    {
        if (_saved is null) File.Delete(_file);
        else File.WriteAllText(_file, _saved);
    }

    [Fact]
    public void Load_GivesWhatWasSaved()
    {
        UiSettingsService.Save(new UiSettings { ViewMode = "Tiles", TileSize = "Large", SortField = "Size", SortDescending = true });

        var loaded = UiSettingsService.Load();

        Assert.Equal(("Tiles", "Large", "Size", true), (loaded.ViewMode, loaded.TileSize, loaded.SortField, loaded.SortDescending));
    }

    [Fact]
    public void Load_GivesDefaultsForAMalformedFile()
    {
        // The folder may not exist yet, so it is created before the unparsable text is written.
        // Load must then give the defaults instead of throwing.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, "{ not json");

        var loaded = UiSettingsService.Load();

        Assert.Equal(("List", "Medium", "Name", false), (loaded.ViewMode, loaded.TileSize, loaded.SortField, loaded.SortDescending));
    }
}
