using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class CleanupServiceTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task Cleanup_DeletesSelectedKeepsTheRestAndWritesHistory()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_files.Root, "cache")).FullName;
        File.WriteAllText(Path.Combine(folder, "data.bin"), "x");
        var file = Path.Combine(_files.Root, "settings.ini");
        File.WriteAllText(file, "x");
        File.SetAttributes(file, FileAttributes.ReadOnly);
        var kept = Directory.CreateDirectory(Path.Combine(_files.Root, "kept")).FullName;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appName = "Cleanup Test " + Guid.NewGuid().ToString("N");
        var candidates = new[]
        {
            LeftoverCandidate.Create(LeftoverKind.Directory, folder, MatchConfidence.High, "r"),
            LeftoverCandidate.Create(LeftoverKind.File, file, MatchConfidence.High, "r"),
            LeftoverCandidate.Create(LeftoverKind.Directory, kept, MatchConfidence.Medium, "r"),
            LeftoverCandidate.Create(LeftoverKind.Directory, profile, MatchConfidence.High, "r")
        };

        var result = await new CleanupService(new SystemProtectionService()).CleanupAsync(new InstalledApp { DisplayName = appName }, candidates);

        Assert.False(Directory.Exists(folder));
        Assert.False(File.Exists(file));
        Assert.True(Directory.Exists(kept));
        Assert.True(Directory.Exists(profile));
        Assert.Equal((2, 1), (result.SuccessCount, result.FailureCount));
        Assert.Equal(new[] { folder, file, profile }, result.Items.Select(i => i.Target));
        Assert.Equal("Bị chặn bởi bảo vệ thư mục hệ thống.", result.Items[2].Message);
        var history = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVEZO Clean Uninstaller", "History");
        var written = Assert.Single(Directory.GetFiles(history, "*" + appName + ".json"));
        Assert.Contains(file.Replace("\\", "\\\\"), File.ReadAllText(written));
        File.Delete(written);
    }

    [Fact]
    public async Task Cleanup_RefusesImportantApps()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_files.Root, "runtime")).FullName;
        var app = new InstalledApp { DisplayName = "Contoso Runtime" };
        var candidates = new[] { LeftoverCandidate.Create(LeftoverKind.Directory, folder, MatchConfidence.High, "r") };

        await Assert.ThrowsAsync<InvalidOperationException>(() => new CleanupService(new SystemProtectionService()).CleanupAsync(app, candidates));
        Assert.True(Directory.Exists(folder));
    }
}
