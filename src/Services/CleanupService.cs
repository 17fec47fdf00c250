/*
 * Deletes the leftover items selected after an uninstall and records each outcome. CleanupAsync
 * refuses any app whose fresh safety assessment blocks deep cleaning, then requests a restore
 * point and processes the selected items one at a time by kind. Paths are re-checked against
 * SystemProtectionService before deletion, and registry keys are exported into a per-run backup
 * folder first. Services are stopped and removed through sc.exe. Results go into the returned
 * CleanupResult and a history entry.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using SELVEZO.CleanUninstaller.Models;

namespace SELVEZO.CleanUninstaller.Services;

public sealed class CleanupService(SystemProtectionService protection)
{
    private readonly SystemProtectionService _protection = protection;
    private readonly RestorePointService _restore = new();
    private readonly RegistryBackupService _registryBackup = new();
    private readonly CleanupHistoryService _history = new();

    public async Task<CleanupResult> CleanupAsync(
        InstalledApp app,
        IEnumerable<LeftoverCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        // The level is recomputed here instead of read from app.SafetyLevel, so a stale or unset
        // value on the object cannot open the gate.
        var assessment = new AppSafetyService().Assess(app);
        if (!assessment.CanDeepClean)
        {
            throw new InvalidOperationException("SELVEZO đã chặn xóa sâu vì ứng dụng được phân loại IMPORTANT/SYSTEM PROTECTED. Hãy dùng uninstaller chính thức nếu thật sự cần.");
        }

        var selected = candidates.Where(x => x.IsSelected && !x.IsProtected).ToList();
        var stamp = DateTime.Now;
        var safeName = string.Concat(app.DisplayName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (safeName.Length > 50) safeName = safeName[..50];
        var backupDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SELVEZO Clean Uninstaller", "Backups", $"{stamp:yyyyMMdd-HHmmss}-{safeName}");

        // A restore point is requested only when something is selected. Otherwise a failed result
        // with an explanatory message is recorded and no system call is made.
        var restore = selected.Count == 0
            ? new RestorePointResult(false, "Không có mục được chọn.")
            : await _restore.TryCreateAsync(app.DisplayName, cancellationToken);
        var result = new CleanupResult
        {
            RestorePointCreated = restore.Success,
            RestorePointMessage = restore.Message,
            BackupDirectory = backupDir
        };
        // Numbers each export starting at 1. Keys blocked by protection do not advance it.
        var registryIndex = 0;

        foreach (var item in selected)
        {
            // The cancellation check sits outside the per-item try, so it ends the whole run and
            // skips the history save. Exceptions inside the try are recorded against that single
            // item.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                switch (item.Kind)
                {
                    case LeftoverKind.RegistryKey:
                        if (_protection.IsProtectedRegistryPath(item.Target))
                        {
                            result.Items.Add(new CleanupItemResult(item.Target, item.Kind, false, "Bị chặn bởi bảo vệ Registry."));
                            break;
                        }

                        // Registry cleanup remains recoverable because every selected key is exported first.
                        var backup = await _registryBackup.ExportAsync(item.Target, backupDir, ++registryIndex, cancellationToken);
                        // A failed export leaves the key in place, so no key is deleted without a
                        // backup.
                        if (!backup.Success)
                        {
                            result.Items.Add(new CleanupItemResult(item.Target, item.Kind, false, "Không xóa vì backup Registry thất bại: " + backup.Message));
                            break;
                        }
                        DeleteRegistryKey(item.Target);
                        result.Items.Add(new CleanupItemResult(item.Target, item.Kind, true, "Đã backup và xóa Registry key."));
                        break;
                    case LeftoverKind.Service:
                        var service = await DeleteServiceAsync(item.Target, cancellationToken);
                        result.Items.Add(new CleanupItemResult(item.Target, item.Kind, service.Success, service.Message));
                        break;
                    case LeftoverKind.Directory:
                        if (_protection.IsProtectedPath(item.Target))
                        {
                            result.Items.Add(new CleanupItemResult(item.Target, item.Kind, false, "Bị chặn bởi bảo vệ thư mục hệ thống."));
                            break;
                        }
                        // A directory or file that is already absent is still reported as success.
                        if (Directory.Exists(item.Target))
                        {
                            DeleteDirectory(item.Target);
                        }
                        result.Items.Add(new CleanupItemResult(item.Target, item.Kind, true, "Đã xóa thư mục."));
                        break;
                    case LeftoverKind.File:
                    case LeftoverKind.Shortcut:
                        if (_protection.IsProtectedPath(item.Target))
                        {
                            result.Items.Add(new CleanupItemResult(item.Target, item.Kind, false, "Bị chặn bởi bảo vệ đường dẫn."));
                            break;
                        }
                        if (File.Exists(item.Target))
                        {
                            // Clearing attributes first lets File.Delete remove a read-only file.
                            File.SetAttributes(item.Target, FileAttributes.Normal);
                            File.Delete(item.Target);
                        }
                        result.Items.Add(new CleanupItemResult(item.Target, item.Kind, true, "Đã xóa tệp."));
                        break;
                }
            }
            catch (Exception ex)
            {
                result.Items.Add(new CleanupItemResult(item.Target, item.Kind, false, ex.Message));
            }
        }

        try
        {
            await _history.SaveAsync(new CleanupHistoryEntry
            {
                Timestamp = stamp,
                AppName = app.DisplayName,
                RestorePointCreated = result.RestorePointCreated,
                BackupDirectory = result.BackupDirectory,
                Items = result.Items.ToList()
            }, cancellationToken);
        }
        catch
        {
            // History is an evidence file; cleanup itself must not fail afterwards.
        }
        return result;
    }

    private static void DeleteDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        // A junction or symbolic link is removed by itself, non-recursively, which leaves the
        // folder it points to untouched.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            Directory.Delete(path, recursive: false);
            return;
        }

        // If recursive deletion is refused, read-only flags are cleared across the tree and the
        // delete is tried once more. A second failure reaches the per-item catch.
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (UnauthorizedAccessException)
        {
            ClearReadOnly(info);
            Directory.Delete(path, recursive: true);
        }
    }

    private static void ClearReadOnly(DirectoryInfo dir)
    {
        // Reparse points are skipped so attribute changes never cross into linked folders.
        // Inaccessible entries are ignored instead of aborting the pass.
        foreach (var entry in dir.EnumerateFileSystemInfos("*", new EnumerationOptions
                 {
                     RecurseSubdirectories = true,
                     AttributesToSkip = FileAttributes.ReparsePoint,
                     IgnoreInaccessible = true
                 }))
        {
            if ((entry.Attributes & FileAttributes.ReadOnly) != 0)
            {
                entry.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
        if ((dir.Attributes & FileAttributes.ReadOnly) != 0)
        {
            dir.Attributes &= ~FileAttributes.ReadOnly;
        }
    }

    /// <summary>
    /// Only full hive names are accepted. "HKEY_CURRENT_USER\Software\Foo" deletes the subtree
    /// "Software\Foo" under the current user. Abbreviations such as HKCU, or any other hive, throw,
    /// and the caller records that as a failed item.
    /// </summary>
    private static void DeleteRegistryKey(string fullPath)
    {
        // Only exact parsed paths are deleted here.
        if (fullPath.StartsWith("HKEY_LOCAL_MACHINE\\", StringComparison.OrdinalIgnoreCase))
        {
            Registry.LocalMachine.DeleteSubKeyTree(fullPath["HKEY_LOCAL_MACHINE\\".Length..], throwOnMissingSubKey: false);
            return;
        }
        if (fullPath.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase))
        {
            Registry.CurrentUser.DeleteSubKeyTree(fullPath["HKEY_CURRENT_USER\\".Length..], throwOnMissingSubKey: false);
            return;
        }
        throw new InvalidOperationException("Registry hive không được hỗ trợ.");
    }

    /// <summary>
    /// The stop exit code is not checked; only a delete exit code of 0 counts as success. Any
    /// exception, including cancellation while waiting, becomes a failure message.
    /// </summary>
    private static async Task<(bool Success, string Message)> DeleteServiceAsync(string serviceName, CancellationToken cancellationToken)
    {
        try
        {
            await RunScAsync("stop", serviceName, cancellationToken);
            var exitCode = await RunScAsync("delete", serviceName, cancellationToken);
            return exitCode == 0 ? (true, "Đã xóa service.") : (false, $"sc.exe delete trả mã {exitCode}.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static async Task<int> RunScAsync(string command, string serviceName, CancellationToken cancellationToken)
    {
        // ArgumentList keeps a service name containing spaces as one argument. Output is not
        // redirected; only the exit code is returned.
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add(command);
        psi.ArgumentList.Add(serviceName);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Không thể chạy sc.exe.");
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }
}
