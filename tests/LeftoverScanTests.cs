/*
 * Runs LeftoverScanService against real folders to check what each scan level finds and how it
 * rates each hit. Each test instance gets a random app name, so its folders under local app data
 * can be found and deleted by prefix afterwards. The install-folder tests use the TestFiles temp
 * folder or the user profile instead. For a name that matches nothing else, a Safe scan returns
 * just the install folder, while Advanced and Expert also match data folders by name.
 */
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class LeftoverScanTests : IDisposable
{
    private readonly TestFiles _files = new();
    /// <summary>
    /// Eight hex digits of a new GUID keep the name unique per test, so Dispose's prefix search
    /// matches only folders made for this test.
    /// </summary>
    private readonly string _name = "Leftover" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private readonly LeftoverScanService _scan = new(new SystemProtectionService());

    public void Dispose()
    {
        _files.Dispose();
        // Deletes both the exact-name folder and the name+"Updater" folder, since both start with
        // _name.
        foreach (var folder in Directory.GetDirectories(_local, _name + "*"))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task SafeScan_FindsTheInstallFolderPreselected()
    {
        // The location is quoted and ends with a separator, and the expected Target is plain Root,
        // so the scan must strip both.
        var app = new InstalledApp { DisplayName = _name, InstallLocation = "\"" + _files.Root + Path.DirectorySeparatorChar + "\"" };

        var found = Assert.Single(await _scan.ScanAsync(app, ScanLevel.Safe));

        Assert.Equal((LeftoverKind.Directory, _files.Root, MatchConfidence.High), (found.Kind, found.Target, found.Confidence));
        Assert.True(found.IsSelected);
    }

    [Fact]
    public async Task SafeScan_FlagsAProtectedInstallFolder()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // The user profile itself is protected, so it is still reported, but it is marked
        // protected and left unselected for deletion.
        var found = Assert.Single(await _scan.ScanAsync(new InstalledApp { DisplayName = _name, InstallLocation = profile }, ScanLevel.Safe));

        Assert.True(found.IsProtected);
        Assert.False(found.IsSelected);
    }

    [Fact]
    public async Task DeeperScans_FindDataFoldersByName()
    {
        var named = Directory.CreateDirectory(Path.Combine(_local, _name)).FullName;
        var looser = Directory.CreateDirectory(Path.Combine(_local, _name + "Updater")).FullName;
        // The display name carries a version and an architecture suffix, and the scan must still
        // match the folder named with the bare name.
        var app = new InstalledApp { DisplayName = _name + " 2.1 (x64)", Publisher = "Contoso Ltd" };

        var advanced = await _scan.ScanAsync(app, ScanLevel.Advanced);
        var expert = await _scan.ScanAsync(app, ScanLevel.Expert);

        // Advanced keeps the exact-name folder at Medium and leaves out the folder that only
        // starts with the name. Expert adds that folder at Low.
        Assert.Equal(MatchConfidence.Medium, Assert.Single(advanced, c => c.Target == named).Confidence);
        Assert.DoesNotContain(advanced, c => c.Target == looser);
        Assert.Equal(MatchConfidence.Medium, Assert.Single(expert, c => c.Target == named).Confidence);
        Assert.Equal(MatchConfidence.Low, Assert.Single(expert, c => c.Target == looser).Confidence);
    }
}
