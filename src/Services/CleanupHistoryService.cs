/*
 * Writes one indented JSON file per cleanup run into a History folder under the machine-wide
 * application data directory. Each file is named from the entry timestamp and the app name, with
 * invalid file-name characters replaced by underscores and the name cut to 50 characters.
 */
using System.Text.Json;
using SELVEZO.CleanUninstaller.Models;

namespace SELVEZO.CleanUninstaller.Services;

public sealed class CleanupHistoryService
{
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SELVEZO Clean Uninstaller", "History");

    public async Task SaveAsync(CleanupHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_root);
        var safe = string.Concat(entry.AppName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (safe.Length > 50) safe = safe[..50];
        var path = Path.Combine(_root, $"{entry.Timestamp:yyyyMMdd-HHmmss}-{safe}.json");
        var json = JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, cancellationToken);
    }
}
