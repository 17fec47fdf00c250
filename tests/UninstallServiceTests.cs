/*
 * Tests UninstallService end to end, with shell scripts run as uninstallers, and also through its
 * static helpers one at a time. A desktop uninstall picks a command, splits it into program and
 * arguments, runs the program and maps its exit code to success, reboot or cancel. Protected apps
 * are refused before anything starts. The MSI helpers turn install switches into remove switches
 * and add a user-interface level only when none is given.
 */
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class UninstallServiceTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Theory]
    [InlineData(0, true)]
    [InlineData(7, false)]
    public async Task DesktopUninstall_RunsTheCommandAndInterpretsItsExitCode(int exitCode, bool success)
    {
        var log = Path.Combine(_files.Root, "args.txt");
        // The space in the script name and the quotes around it check that a quoted path with
        // spaces is split off intact. Only /SILENT should reach the script.
        var script = _files.Script("un install.sh", $"echo \"$@\" > \"{log}\"\nexit {exitCode}");
        var app = new InstalledApp { DisplayName = "Demo Tool", UninstallString = $"\"{script}\" /SILENT" };

        var result = await new UninstallService().UninstallAsync(app);

        Assert.True(result.Started);
        Assert.Equal(success, result.Success);
        Assert.Equal(exitCode, result.ExitCode);
        Assert.Equal("/SILENT", File.ReadAllText(log).Trim());
    }

    [Fact]
    public async Task ProtectedApp_IsRefusedWithoutStartingAnything()
    {
        var marker = Path.Combine(_files.Root, "ran");
        var script = _files.Script("uninstall.sh", $"touch \"{marker}\"");
        // The system-component flag is what gets this app refused. The marker file would exist if
        // the script had run.
        var app = new InstalledApp { DisplayName = "Demo", SystemComponentHint = true, UninstallString = script };

        var result = await new UninstallService().UninstallAsync(app);

        Assert.False(result.Started);
        Assert.Contains("SYSTEM PROTECTED", result.Message);
        Assert.False(File.Exists(marker));
    }

    [Theory]
    [InlineData(" ", "Ứng dụng không đăng ký trình gỡ cài đặt.")]
    [InlineData("\"\" /S", "Không đọc được lệnh gỡ cài đặt.")]
    public async Task BlankCommand_IsReported(string command, string message)
    {
        var result = await new UninstallService().UninstallAsync(new InstalledApp { DisplayName = "Demo", UninstallString = command });

        Assert.False(result.Started);
        Assert.Equal(message, result.Message);
    }

    [Theory]
    [InlineData(3010, true, true, false)]
    [InlineData(1641, true, true, false)]
    [InlineData(1602, false, false, true)]
    [InlineData(1605, false, false, false)]
    public void InterpretExitCode_KnowsInstallerCodes(int code, bool success, bool reboot, bool cancelled)
    {
        var result = UninstallService.InterpretExitCode(code);

        Assert.Equal((success, reboot, cancelled), (result.Success, result.RebootRequired, result.Cancelled));
    }

    [Fact]
    public void SelectCommand_PrefersQuietOnlyWhenAskedAndPresent()
    {
        var both = new InstalledApp { UninstallString = "u.exe", QuietUninstallString = "u.exe /S" };
        var quietOnly = new InstalledApp { QuietUninstallString = "u.exe /S" };

        Assert.Equal("u.exe /S", UninstallService.SelectCommand(both, preferQuiet: true));
        Assert.Equal("u.exe", UninstallService.SelectCommand(both, preferQuiet: false));
        // When only a quiet command exists, it is used even if quiet was not asked for, so an app
        // that lists only that form can still be removed.
        Assert.Equal("u.exe /S", UninstallService.SelectCommand(quietOnly, preferQuiet: false));
    }

    [Theory]
    [InlineData("/I{12345678-1234-1234-1234-123456789012}", "/X{12345678-1234-1234-1234-123456789012}")]
    [InlineData("-I {12345678-1234-1234-1234-123456789012}", "-X {12345678-1234-1234-1234-123456789012}")]
    [InlineData("/package {12345678-1234-1234-1234-123456789012} /l log.txt", "/X {12345678-1234-1234-1234-123456789012}")]
    [InlineData("/X{12345678-1234-1234-1234-123456789012} /qn", "/X{12345678-1234-1234-1234-123456789012} /qn")]
    public void NormalizeMsiArguments_TurnsInstallIntoRemove(string args, string expected)
    {
        Assert.Equal(expected, UninstallService.NormalizeMsiArguments(args));
    }

    [Theory]
    [InlineData("/X{G}", "/X{G} /passive /norestart")]
    [InlineData("/X{G} /norestart", "/X{G} /norestart /passive")]
    [InlineData("/X{G} /qb!", "/X{G} /qb!")]
    [InlineData("/X{G} -quiet", "/X{G} -quiet")]
    public void AddMsiQuietSwitches_AddsNoSecondUiLevel(string args, string expected)
    {
        Assert.Equal(expected, UninstallService.AddMsiQuietSwitches(args));
    }
}
