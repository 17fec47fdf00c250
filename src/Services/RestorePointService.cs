using System.Diagnostics;
using System.Text;

namespace SELVEZO.CleanUninstaller.Services;

public sealed record RestorePointResult(bool Success, string Message);

/// <summary>
/// Creates a System Restore point before cleanup. It never throws: cleanup goes on without one.
/// </summary>
public sealed class RestorePointService
{
    public async Task<RestorePointResult> TryCreateAsync(string appName, CancellationToken cancellationToken = default)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-Command");
            // Single quotes are doubled so the app name stays one PowerShell string literal.
            psi.ArgumentList.Add(
                $"Checkpoint-Computer -Description 'SELVEZO - gỡ {appName.Replace("'", "''")}' " +
                "-RestorePointType APPLICATION_UNINSTALL -ErrorAction Stop");
            using var p = Process.Start(psi);
            if (p is null)
            {
                return new RestorePointResult(false, "Không thể chạy PowerShell.");
            }

            var errorTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync(cancellationToken);
            var error = await errorTask;
            return p.ExitCode == 0
                ? new RestorePointResult(true, "Đã tạo điểm khôi phục hệ thống.")
                : new RestorePointResult(false, error.Trim());
        }
        catch (Exception ex)
        {
            return new RestorePointResult(false, ex.Message);
        }
    }
}
