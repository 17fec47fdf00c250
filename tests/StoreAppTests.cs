/*
 * Tests Store package discovery and removal with a powershell.exe shell script on PATH. The script
 * prints chosen JSON, or records its arguments and exits with a chosen code. Discovery reads the
 * package list, drops the Photos and WebExperience entries but keeps the calculator, and takes
 * names from AppxManifest.xml when it holds a real display name. Removal passes the package full
 * name to Remove-AppxPackage and turns the exit code and error output into the result.
 */
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

/// <summary>
/// A powershell.exe script put first on PATH prints what the real one would.
/// </summary>
public sealed class StoreAppTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// The quoted heredoc delimiter makes the shell print the JSON verbatim, without expanding $ or
    /// backslashes.
    /// </summary>
    private void FakePowerShell(string json) => _files.Tool("powershell.exe", $"cat <<'JSON'\n{json}\nJSON");

    [Fact]
    public async Task GetUserApps_SkipsWindowsFamilyAndPrefersManifestNames()
    {
        var named = Directory.CreateDirectory(Path.Combine(_files.Root, "named")).FullName;
        File.WriteAllText(Path.Combine(named, "AppxManifest.xml"),
            "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Properties>" +
            "<DisplayName>Spotify Music</DisplayName><PublisherDisplayName>Spotify AB</PublisherDisplayName></Properties></Package>");
        var resource = Directory.CreateDirectory(Path.Combine(_files.Root, "resource")).FullName;
        File.WriteAllText(Path.Combine(resource, "AppxManifest.xml"),
            "<Package><Properties><DisplayName>ms-resource:AppName</DisplayName></Properties></Package>");
        // With $$, single braces stay literal JSON and double braces insert the manifest folder
        // paths.
        FakePowerShell($$"""
            [{"Name":"SpotifyAB.SpotifyMusic","PackageFullName":"SpotifyAB.SpotifyMusic_1.0_x64__abc","InstallLocation":"{{named}}","Publisher":"CN=ABC","Version":"1.0"},
             {"Name":"Microsoft.Windows.Photos","PackageFullName":"Microsoft.Windows.Photos_1_x64__8w","InstallLocation":"","Publisher":"CN=Microsoft","Version":"1"},
             {"Name":"MicrosoftWindows.Client.WebExperience","PackageFullName":"MicrosoftWindows.Client.WebExperience_1_x64__8w","InstallLocation":"","Publisher":"CN=Microsoft","Version":"1"},
             {"Name":"Microsoft.WindowsCalculator","PackageFullName":"Microsoft.WindowsCalculator_2_x64__8w","InstallLocation":"{{resource}}","Publisher":"CN=Microsoft Corporation","Version":"2"}]
            """);

        var apps = await new AppxDiscoveryService().GetUserAppsAsync();

        // The first package takes its display name and publisher from its manifest. The
        // calculator's manifest holds only an ms-resource reference, so its name becomes "Windows
        // Calculator", built from the package name, and its publisher stays the CN= string.
        Assert.Collection(apps,
            a =>
            {
                Assert.Equal(("Spotify Music", "Spotify AB", InstalledAppKind.Store), (a.DisplayName, a.Publisher, a.Kind));
                Assert.Equal("SpotifyAB.SpotifyMusic_1.0_x64__abc", a.PackageFullName);
            },
            a => Assert.Equal(("Windows Calculator", "CN=Microsoft Corporation"), (a.DisplayName, a.Publisher)));
    }

    [Theory]
    [InlineData("{\"Name\":\"A.Notes\",\"PackageFullName\":\"A.Notes_1_x64__z\",\"InstallLocation\":\"\",\"Publisher\":\"CN=A\",\"Version\":\"1\"}", 1)]
    [InlineData("null", 0)]
    public async Task GetUserApps_ReadsOneObjectOrNull(string json, int count)
    {
        FakePowerShell(json);

        Assert.Equal(count, (await new AppxDiscoveryService().GetUserAppsAsync()).Count);
    }

    [Theory]
    [InlineData(0, true, "Đã gỡ ứng dụng Store.")]
    [InlineData(1, false, "Remove-AppxPackage : Deployment failed")]
    public async Task StoreUninstall_RemovesThePackageAndReportsErrors(int exitCode, bool success, string message)
    {
        var log = Path.Combine(_files.Root, "args.txt");
        // The script logs its arguments, always writes an error line to stderr and exits with the
        // row's code. On exit 0 the message is the fixed success text, so stderr matters only when
        // removal fails.
        _files.Tool("powershell.exe", $"echo \"$@\" > \"{log}\"\necho 'Remove-AppxPackage : Deployment failed' >&2\nexit {exitCode}");
        var app = new InstalledApp { DisplayName = "Notes", Kind = InstalledAppKind.Store, PackageFullName = "A.Notes_1_x64__z" };

        var result = await new UninstallService().UninstallAsync(app);

        Assert.Equal((success, message), (result.Success, result.Message));
        Assert.Contains("Remove-AppxPackage -Package 'A.Notes_1_x64__z'", File.ReadAllText(log));
    }
}
