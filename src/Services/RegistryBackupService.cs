using SELVEZO.CleanUninstaller.Utils;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// Exports a registry key with reg.exe before it is deleted. Failures are returned, never thrown.
/// </summary>
public sealed class RegistryBackupService
{
    public async Task<(bool Success, string Message)> ExportAsync(
        string keyPath,
        string backupDirectory,
        int index,
        CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(backupDirectory);
            var file = Path.Combine(backupDirectory, $"registry-{index}.reg");
            var (exitCode, error) = await ProcessRunner.RunAsync("reg.exe", ["export", keyPath, file, "/y"], cancellationToken);
            // The export counts only when reg.exe succeeded and the file is really there.
            return exitCode == 0 && File.Exists(file)
                ? (true, file)
                : (false, string.IsNullOrWhiteSpace(error) ? $"reg.exe export trả mã {exitCode}." : error);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
