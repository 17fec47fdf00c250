/*
 * Tests CleanupService against real temporary files and registry paths: deleting chosen leftovers,
 * refusing protected folders, keeping a key whose backup failed, and rejecting important apps.
 * Each test uses a unique app name, so Dispose removes only the history files that test wrote.
 */
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class CleanupServiceTests : IDisposable
{
    private readonly TestFiles _files = new();
    /// <summary>
    /// The GUID suffix keeps history file names from colliding across runs and lets Dispose find
    /// exactly this test's files.
    /// </summary>
    private readonly string _appName = "Cleanup Test " + Guid.NewGuid().ToString("N");
    private readonly string _history = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVEZO Clean Uninstaller", "History");

    public void Dispose()
    {
        _files.Dispose();
        foreach (var written in Directory.Exists(_history) ? Directory.GetFiles(_history, "*" + _appName + ".json") : [])
        {
            File.Delete(written);
        }
    }

    [Fact]
    public async Task Cleanup_DeletesSelectedKeepsTheRestAndWritesHistory()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_files.Root, "cache")).FullName;
        File.WriteAllText(Path.Combine(folder, "data.bin"), "x");
        var file = Path.Combine(_files.Root, "settings.ini");
        File.WriteAllText(file, "x");
        // Read-only on purpose: the test expects the file to be deleted anyway.
        File.SetAttributes(file, FileAttributes.ReadOnly);
        var kept = Directory.CreateDirectory(Path.Combine(_files.Root, "kept")).FullName;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new[]
        {
            LeftoverCandidate.Create(LeftoverKind.Directory, folder, MatchConfidence.High, "r"),
            LeftoverCandidate.Create(LeftoverKind.File, file, MatchConfidence.High, "r"),
            LeftoverCandidate.Create(LeftoverKind.Directory, kept, MatchConfidence.Medium, "r"),
            LeftoverCandidate.Create(LeftoverKind.Directory, profile, MatchConfidence.High, "r")
        };

        var result = await new CleanupService(new SystemProtectionService()).CleanupAsync(new InstalledApp { DisplayName = _appName }, candidates);

        Assert.False(Directory.Exists(folder));
        Assert.False(File.Exists(file));
        Assert.True(Directory.Exists(kept));
        Assert.True(Directory.Exists(profile));
        // Two deletions succeed and the profile is the one failure; the Medium-confidence folder
        // is left out of Items entirely.
        Assert.Equal((2, 1), (result.SuccessCount, result.FailureCount));
        Assert.Equal(new[] { folder, file, profile }, result.Items.Select(i => i.Target));
        Assert.Equal("Bị chặn bởi bảo vệ thư mục hệ thống.", result.Items[2].Message);
        var written = Assert.Single(Directory.GetFiles(_history, "*" + _appName + ".json"));
        // Backslashes are doubled because the path is stored as an escaped JSON string.
        Assert.Contains(file.Replace("\\", "\\\\"), File.ReadAllText(written));
    }

    [Fact]
    public async Task Cleanup_KeepsARegistryKeyWhoseBackupFailed()
    {
        // reg.exe reports success but writes no file.
        _files.Tool("reg.exe", "exit 0");
        var key = LeftoverCandidate.Create(LeftoverKind.RegistryKey, @"HKEY_CURRENT_USER\SOFTWARE\Contoso\Notes", MatchConfidence.High, "r");

        var result = await new CleanupService(new SystemProtectionService()).CleanupAsync(new InstalledApp { DisplayName = _appName }, [key]);

        // Removes the backup folder that the export attempt created.
        Directory.Delete(result.BackupDirectory, recursive: true);
        var item = Assert.Single(result.Items);
        Assert.False(item.Success);
        // With empty error output and a missing file, RegistryBackupService builds its message
        // from the exit code, which is why 0 appears.
        Assert.Equal("Không xóa vì backup Registry thất bại: reg.exe export trả mã 0.", item.Message);
    }

    [Fact]
    public async Task Cleanup_RefusesImportantApps()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_files.Root, "runtime")).FullName;
        var app = new InstalledApp { DisplayName = "Contoso Runtime" };
        var candidates = new[] { LeftoverCandidate.Create(LeftoverKind.Directory, folder, MatchConfidence.High, "r") };

        // The folder must still exist afterwards, showing the refusal comes before any deletion.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CleanupService(new SystemProtectionService()).CleanupAsync(app, candidates));
        Assert.True(Directory.Exists(folder));
    }
}
