using System.Globalization;
using Microsoft.Win32;
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Utils;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// Desktop apps as Add/Remove Programs lists them, from the machine's (64- and 32-bit) and the
/// current user's Uninstall keys.
/// </summary>
public sealed class RegistryDiscoveryService
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public IReadOnlyList<InstalledApp> GetDesktopApps()
    {
        var result = new List<InstalledApp>();
        // The 64-bit view with the WOW6432Node path written out keeps each key's Name exactly as
        // IsStillRegistered, CleanupService and the leftover scan read it.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        Read(machine, UninstallPath, result);
        Read(machine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", result);
        Read(Registry.CurrentUser, UninstallPath, result);
        return result;
    }

    private static void Read(RegistryKey hive, string path, List<InstalledApp> result)
    {
        using var uninstall = hive.OpenSubKey(path);
        if (uninstall is null)
        {
            return;
        }

        foreach (var name in uninstall.GetSubKeyNames())
        {
            try
            {
                using var key = uninstall.OpenSubKey(name);
                var displayName = Text(key, "DisplayName");
                // A subkey without a DisplayName is an update or a helper entry, not an app.
                if (key is null || string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                var app = new InstalledApp
                {
                    Id = key.Name,
                    RegistryPath = key.Name,
                    DisplayName = displayName,
                    Publisher = Text(key, "Publisher"),
                    Version = Text(key, "DisplayVersion"),
                    InstallLocation = Text(key, "InstallLocation"),
                    UninstallString = Text(key, "UninstallString"),
                    QuietUninstallString = Text(key, "QuietUninstallString"),
                    DisplayIconPath = Text(key, "DisplayIcon"),
                    ReleaseType = Text(key, "ReleaseType"),
                    Website = Text(key, "URLInfoAbout"),
                    // Windows keeps EstimatedSize in KB.
                    EstimatedSizeBytes = key.GetValue("EstimatedSize") is int kb ? kb * 1024L : 0,
                    InstallDate = DateTime.TryParseExact(Text(key, "InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                        ? date
                        : null,
                    SystemComponentHint = key.GetValue("SystemComponent") is 1,
                    Kind = InstalledAppKind.Classic
                };
                var program = CommandLineParser.Split(
                    Environment.ExpandEnvironmentVariables(UninstallService.SelectCommand(app, preferQuiet: false) ?? string.Empty)).Executable;
                app.UninstallerMissing = Path.IsPathFullyQualified(program) && !File.Exists(program);
                result.Add(app);
            }
            catch
            {
                // A key that can't be read is skipped; the rest of the list still comes back.
            }
        }
    }

    private static string Text(RegistryKey? key, string name) => key?.GetValue(name)?.ToString()?.Trim() ?? string.Empty;
}
