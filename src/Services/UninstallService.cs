/*
 * Runs an installed application's uninstaller and reports the outcome as an UninstallResult.
 * UninstallAsync first asks AppSafetyService whether a standard uninstall is allowed. Store apps
 * then go to RemoveAppxAsync, which calls PowerShell. Classic apps go through SelectCommand,
 * command-line splitting, and, for msiexec, argument rewriting to an uninstall with optional quiet
 * switches, and their exit code is mapped by InterpretExitCode. IsStillRegistered lets callers
 * check afterwards whether the registry entry remains. Cancelling the token stops only the wait,
 * never the process that was launched.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Utils;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// Started tells whether an uninstaller process was launched at all, and Success whether it
/// reported success. ExitCode stays null whenever no code was obtained.
/// </summary>
public sealed record UninstallResult(
    bool Started,
    bool Success,
    int? ExitCode,
    string Message)
{
    public bool Cancelled { get; init; }
    public bool RebootRequired { get; init; }
}

public sealed class UninstallService
{
    /// <summary>
    /// Every uninstall attempt passes through this assessment before any process is started.
    /// </summary>
    private readonly AppSafetyService _safety = new();

    public async Task<UninstallResult> UninstallAsync(InstalledApp app, bool preferQuiet = false, CancellationToken cancellationToken = default)
    {
        var assessment = _safety.Assess(app);
        if (!assessment.CanStandardUninstall)
        {
            return new UninstallResult(false, false, null, "Mục này được SELVEZO đánh dấu SYSTEM PROTECTED và bị khóa để tránh ảnh hưởng Windows. " + assessment.Reason);
        }

        // Store packages have no uninstall string, so they bypass command selection entirely.
        if (app.Kind == InstalledAppKind.Store)
        {
            return await RemoveAppxAsync(app, cancellationToken);
        }

        var command = SelectCommand(app, preferQuiet);
        if (string.IsNullOrWhiteSpace(command))
        {
            return new UninstallResult(false, false, null, "Ứng dụng không đăng ký trình gỡ cài đặt.");
        }

        // Environment variables are expanded before splitting, so a command such as
        // %SystemRoot%\System32\msiexec.exe /I{...} resolves to a real executable path.
        var parsed = CommandLineParser.Split(Environment.ExpandEnvironmentVariables(command));
        if (string.IsNullOrWhiteSpace(parsed.Executable))
        {
            return new UninstallResult(false, false, null, "Không đọc được lệnh gỡ cài đặt.");
        }

        var args = parsed.Arguments;

        if (IsMsiExec(parsed.Executable))
        {
            args = NormalizeMsiArguments(args);
            // Quiet switches are added only when no quiet string is registered; if one existed
            // with preferQuiet set, SelectCommand would already have chosen it.
            if (preferQuiet && string.IsNullOrWhiteSpace(app.QuietUninstallString))
            {
                args = AddMsiQuietSwitches(args);
            }
        }

        try
        {
            // Shell execution lets Windows show the elevation prompt for uninstallers that need
            // administrator rights. Declining that prompt surfaces as Win32 error 1223 in the
            // catch below.
            var start = new ProcessStartInfo(parsed.Executable)
            {
                UseShellExecute = true,
                Arguments = args,
                WorkingDirectory = Directory.Exists(app.InstallLocation)
                    ? app.InstallLocation
                    : Environment.CurrentDirectory
            };

            using var process = Process.Start(start);
            if (process is null)
            {
                return new UninstallResult(false, false, null, "Không thể khởi chạy trình gỡ cài đặt.");
            }

            await process.WaitForExitAsync(cancellationToken);
            return InterpretExitCode(process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Started is false here because the user declined elevation before the process could
            // start.
            return new UninstallResult(false, false, 1223, "Đã hủy yêu cầu quyền chạy trình gỡ cài đặt.") { Cancelled = true };
        }
        catch (OperationCanceledException)
        {
            // The wait stopped, but the started process goes on.
            return new UninstallResult(true, false, null, "Đã ngừng chờ; quá trình gỡ vẫn đang chạy.") { Cancelled = true };
        }
        catch (Exception ex)
        {
            return new UninstallResult(false, false, null, ex.Message);
        }
    }

    public static UninstallResult InterpretExitCode(int exitCode)
    {
        // 3010 and 1641 are the Windows Installer codes for success with a pending or initiated
        // restart, 1602 is a user cancel in Windows Installer, and 1605 means the product is
        // unknown. Any other code counts as started but not successful.
        return exitCode switch
        {
            0 => new UninstallResult(true, true, 0, "Trình gỡ cài đặt đã hoàn tất."),
            3010 or 1641 => new UninstallResult(true, true, exitCode, "Trình gỡ cài đặt đã hoàn tất. Windows cần khởi động lại để hoàn tất việc gỡ.") { RebootRequired = true },
            1223 or 1602 => new UninstallResult(true, false, exitCode, "Trình gỡ cài đặt đã bị hủy.") { Cancelled = true },
            1605 => new UninstallResult(true, false, exitCode, "Windows Installer báo sản phẩm không còn được cài đặt. Có thể quét phần dư để dọn mục đăng ký cũ."),
            _ => new UninstallResult(true, false, exitCode, $"Trình gỡ trả về mã {exitCode}. Có thể vẫn cần quét phần dư.")
        };
    }

    /// <summary>
    /// The quiet string wins only when preferQuiet is set and the string is present. Otherwise the
    /// normal string is used, and the quiet one serves as a fallback. For example, preferQuiet
    /// false with only a quiet string still returns that string, and an empty result means nothing
    /// is registered.
    /// </summary>
    public static string? SelectCommand(InstalledApp app, bool preferQuiet)
    {
        if (preferQuiet && !string.IsNullOrWhiteSpace(app.QuietUninstallString))
        {
            return app.QuietUninstallString;
        }

        return string.IsNullOrWhiteSpace(app.UninstallString)
            ? app.QuietUninstallString
            : app.UninstallString;
    }

    /// <summary>
    /// Only the file name is compared, with or without .exe, so any directory qualifies.
    /// </summary>
    private static bool IsMsiExec(string executable)
    {
        var name = Path.GetFileName(executable);
        return name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("msiexec", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches an /I or -I install switch only when it is directly followed, spaces aside, by a
    /// braced product code.
    /// </summary>
    private static readonly Regex MsiInstallSwitchRegex = new(@"(?i)(?:/I|-I)(?=\s*\{)", RegexOptions.Compiled);
    /// <summary>
    /// Accepts braces around any 36 characters of hex digits and dashes, without checking where the
    /// dashes fall.
    /// </summary>
    private static readonly Regex GuidRegex = new(@"\{[0-9A-Fa-f-]{36}\}", RegexOptions.Compiled);

    /// <summary>
    /// Turns a registered install or repair command into an uninstall command.
    /// </summary>
    public static string NormalizeMsiArguments(string args)
    {
        var normalized = args.Trim();
        // The switch character is preserved: /I{G} becomes /X{G} and -I {G} becomes -X {G}.
        normalized = MsiInstallSwitchRegex.Replace(normalized, m => m.Value.StartsWith("/", StringComparison.Ordinal) ? "/X" : "-X");

        // When there is still no /X or -X, in either case, but a product code exists, the whole
        // argument string is replaced. For example, /qb {G} becomes /X {G}, and any other switches
        // are dropped.
        if (!normalized.Contains("/X", StringComparison.OrdinalIgnoreCase) &&
            !normalized.Contains("-X", StringComparison.OrdinalIgnoreCase))
        {
            var match = GuidRegex.Match(normalized);
            if (match.Success)
            {
                normalized = "/X " + match.Value;
            }
        }

        return normalized;
    }

    /// <summary>
    /// Matches a standalone Windows Installer UI-level switch with either / or -: q, qn, qb, qr or
    /// qf with optional +, ! or - modifiers, or quiet, or passive.
    /// </summary>
    private static readonly Regex MsiUiSwitchRegex = new(@"(?i)(?:^|\s)[/-](?:q[nbrf]?[+!-]*|quiet|passive)(?=\s|$)", RegexOptions.Compiled);

    public static string AddMsiQuietSwitches(string args)
    {
        // An existing UI-level switch is left alone, so that no second, conflicting level is
        // added.
        if (MsiUiSwitchRegex.IsMatch(args))
        {
            return args;
        }

        // For example, /X {G} becomes /X {G} /passive /norestart, and empty arguments give
        // /passive /norestart after the final trim.
        var quiet = args.Trim() + " /passive";
        if (!quiet.Contains("/norestart", StringComparison.OrdinalIgnoreCase))
        {
            quiet += " /norestart";
        }
        return quiet.Trim();
    }

    /// <summary>
    /// Returns false for Store apps, for a missing or unrecognized registry path, and on any
    /// registry error. Only a key that still holds DisplayName counts as registered.
    /// </summary>
    public static bool IsStillRegistered(InstalledApp app)
    {
        if (app.Kind != InstalledAppKind.Classic || string.IsNullOrWhiteSpace(app.RegistryPath))
        {
            return false;
        }

        try
        {
            RegistryHive hive;
            string subPath;

            if (app.RegistryPath.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
            {
                hive = RegistryHive.LocalMachine;
                subPath = app.RegistryPath[@"HKEY_LOCAL_MACHINE\".Length..];
            }
            else if (app.RegistryPath.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase))
            {
                hive = RegistryHive.CurrentUser;
                subPath = app.RegistryPath[@"HKEY_CURRENT_USER\".Length..];
            }
            else
            {
                return false;
            }

            // The 64-bit view is opened explicitly rather than the process's default view.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subPath);
            return key?.GetValue("DisplayName") is not null;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<UninstallResult> RemoveAppxAsync(InstalledApp app, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(app.PackageFullName))
        {
            return new UninstallResult(false, false, null, "Thiếu PackageFullName.");
        }

        // Shell execution is switched off because redirecting standard error requires it.
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };

        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-Command");
        // Doubling single quotes keeps the package name inside a PowerShell single-quoted literal.
        // -ErrorAction Stop makes a removal failure terminate the command, so PowerShell exits
        // with a nonzero code.
        start.ArgumentList.Add($"Remove-AppxPackage -Package '{app.PackageFullName.Replace("'", "''")}' -ErrorAction Stop");

        try
        {
            using var process = Process.Start(start);
            if (process is null)
            {
                return new UninstallResult(false, false, null, "Không thể chạy PowerShell.");
            }

            // Reading standard error starts before the wait, so a full output pipe cannot keep
            // PowerShell from exiting.
            var errorTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync(cancellationToken);
            var error = await errorTask;
            // On failure the trimmed error text from PowerShell becomes the message.
            return new UninstallResult(
                true,
                process.ExitCode == 0,
                process.ExitCode,
                process.ExitCode == 0 ? "Đã gỡ ứng dụng Store." : error.Trim());
        }
        catch (OperationCanceledException)
        {
            // The wait stopped, but the started process goes on.
            return new UninstallResult(true, false, null, "Đã ngừng chờ; quá trình gỡ vẫn đang chạy.") { Cancelled = true };
        }
        catch (Exception ex)
        {
            return new UninstallResult(false, false, null, ex.Message);
        }
    }
}
