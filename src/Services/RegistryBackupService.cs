using System.Diagnostics;
using System.Text;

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
            var psi = new ProcessStartInfo("reg.exe")
            {
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("export");
            psi.ArgumentList.Add(keyPath);
            psi.ArgumentList.Add(file);
            psi.ArgumentList.Add("/y");
            using var p = Process.Start(psi);
            if (p is null)
            {
                return (false, "Không thể chạy reg.exe.");
            }

            var errorTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync(cancellationToken);
            var error = await errorTask;
            // The export counts only when reg.exe succeeded and the file is really there.
            return p.ExitCode == 0 && File.Exists(file)
                ? (true, file)
                : (false, string.IsNullOrWhiteSpace(error) ? $"reg.exe export trả mã {p.ExitCode}." : error.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
