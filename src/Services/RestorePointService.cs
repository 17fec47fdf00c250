using SELVEZO.CleanUninstaller.Utils;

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
            // Single quotes are doubled so the app name stays one PowerShell string literal.
            var (exitCode, error) = await ProcessRunner.RunAsync("powershell.exe",
            [
                "-NoProfile",
                "-NonInteractive",
                "-Command",
                $"Checkpoint-Computer -Description 'SELVEZO - {appName.Replace("'", "''")}' -RestorePointType APPLICATION_UNINSTALL -ErrorAction Stop"
            ], cancellationToken);
            return exitCode == 0
                ? new RestorePointResult(true, "Đã tạo điểm khôi phục hệ thống.")
                : new RestorePointResult(false, error);
        }
        catch (Exception ex)
        {
            return new RestorePointResult(false, ex.Message);
        }
    }
}
