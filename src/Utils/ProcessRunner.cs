using System.Diagnostics;
using System.Text;

namespace SELVEZO.CleanUninstaller.Utils;

/// <summary>
/// Runs a Windows tool without a window and returns its exit code and error text.
/// </summary>
public static class ProcessRunner
{
    public static async Task<(int ExitCode, string Error)> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Không thể chạy " + fileName + ".");
        // The error stream is read before the wait, so a full pipe cannot stall the process.
        var errorTask = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync(cancellationToken);
        return (p.ExitCode, (await errorTask).Trim());
    }
}
