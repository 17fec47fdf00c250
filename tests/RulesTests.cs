/*
 * Checks the rule tables of AppSafetyService and SystemProtectionService against sample inputs.
 * App assessment maps name, publisher, system-component flag and package kind to a safety level,
 * and the allowed actions are tied to that level. Path checks cover folders, where shared parents
 * are blocked but folders below them are not. They also cover registry keys, where app-named keys
 * under SOFTWARE pass.
 */
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// The rows show that rule order matters. The system-component flag lifts an Important runtime
    /// to Protected, and a Windows-named app is Protected only with the Microsoft publisher. A
    /// Microsoft publisher alone gives Normal, and the same package name is Important as a Store
    /// app but Normal as a classic one.
    /// </summary>
    [Theory]
    [InlineData("Contoso Runtime", "Contoso", false, InstalledAppKind.Classic, AppSafetyLevel.Important)]
    [InlineData("Contoso Runtime", "Contoso", true, InstalledAppKind.Classic, AppSafetyLevel.Protected)]
    [InlineData("Microsoft Edge WebView2 Runtime", "Microsoft Corporation", false, InstalledAppKind.Classic, AppSafetyLevel.Protected)]
    [InlineData("Windows PC Health Check", "Microsoft Corporation", false, InstalledAppKind.Classic, AppSafetyLevel.Protected)]
    [InlineData("Windows PC Health Check", "Contoso", false, InstalledAppKind.Classic, AppSafetyLevel.Normal)]
    [InlineData("Microsoft Office", "Microsoft Corporation", false, InstalledAppKind.Classic, AppSafetyLevel.Normal)]
    [InlineData("Realtek Audio Driver", "Realtek", false, InstalledAppKind.Classic, AppSafetyLevel.Important)]
    [InlineData("NVIDIA Control Panel", "NVIDIA Corporation", false, InstalledAppKind.Classic, AppSafetyLevel.Normal)]
    [InlineData("Microsoft.Windows.Photos", "CN=Microsoft", false, InstalledAppKind.Store, AppSafetyLevel.Important)]
    [InlineData("Microsoft.Windows.Photos", "CN=Microsoft", false, InstalledAppKind.Classic, AppSafetyLevel.Normal)]
    public void Assess_FirstMatchingRuleWins(string name, string publisher, bool systemComponent, InstalledAppKind kind, AppSafetyLevel level)
    {
        var app = new InstalledApp { DisplayName = name, Publisher = publisher, SystemComponentHint = systemComponent, Kind = kind };

        var assessment = new AppSafetyService().Assess(app);

        Assert.Equal(level, assessment.Level);
        // Only Protected blocks the standard uninstall, and only Normal allows deep cleaning. An
        // Important app can be removed but not deep-cleaned.
        Assert.Equal(level != AppSafetyLevel.Protected, assessment.CanStandardUninstall);
        Assert.Equal(level == AppSafetyLevel.Normal, assessment.CanDeepClean);
    }

    [Fact]
    public void ProtectedPath_BlocksSharedFoldersButNotWhatIsBelowThem()
    {
        var protection = new SystemProtectionService();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // A blank path counts as protected. So do the drive root, the profile (even with a
        // trailing separator) and the profile's parent.
        Assert.True(protection.IsProtectedPath(" "));
        Assert.True(protection.IsProtectedPath(Path.GetPathRoot(profile)!));
        Assert.True(protection.IsProtectedPath(profile + Path.DirectorySeparatorChar));
        Assert.True(protection.IsProtectedPath(Path.GetDirectoryName(profile)!));
        // Shared folders such as Downloads, local Microsoft and Temp are blocked themselves. An
        // app folder below them, or directly in local app data, is not.
        Assert.True(protection.IsProtectedPath(Path.Combine(profile, "Downloads")));
        Assert.True(protection.IsProtectedPath(Path.Combine(local, "Microsoft")));
        Assert.True(protection.IsProtectedPath(Path.Combine(local, "Temp")));
        Assert.False(protection.IsProtectedPath(Path.Combine(profile, "Downloads", "Contoso")));
        Assert.False(protection.IsProtectedPath(Path.Combine(local, "Microsoft", "Contoso")));
        Assert.False(protection.IsProtectedPath(Path.Combine(local, "Contoso")));
    }

    /// <summary>
    /// The rows cover empty and hive-only paths, short and long hive names, platform vendor keys
    /// with and without WOW6432Node, service and class keys, Run keys and trailing separators. The
    /// rows that pass are app-named keys under SOFTWARE, including one under the Uninstall list.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("HKLM", true)]
    [InlineData(@"HKCU\SOFTWARE", true)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft", true)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft", true)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Contoso", true)]
    [InlineData(@"HKEY_CURRENT_USER\SOFTWARE\Classes\Contoso", true)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows", true)]
    [InlineData(@"HKCU\SOFTWARE\Microsoft\Windows NT\", true)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Contoso", false)]
    [InlineData(@"HKCU\SOFTWARE\Contoso\", false)]
    [InlineData(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Contoso", false)]
    [InlineData(@"HKLMX\SOFTWARE\Contoso", true)]
    public void ProtectedRegistryPath_AllowsOnlyAppKeysUnderSoftware(string path, bool isProtected)
    {
        // The last row shows an unknown hive prefix such as HKLMX is treated as protected rather
        // than read as HKLM.
        Assert.Equal(isProtected, new SystemProtectionService().IsProtectedRegistryPath(path));
    }
}
