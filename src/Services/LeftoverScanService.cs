/*
 * Finds what an installed app leaves behind on disk, in the registry and among services, at three
 * levels that each add to the one before. Safe checks only the install folder and the app's
 * uninstall key. Advanced adds folders, Start menu entries, shortcuts and software keys named
 * after the app or its publisher. Expert adds services whose program sits in the install folder
 * and folders whose names merely contain the app's name. Every candidate must exist, appears once
 * by case-insensitive path, is marked by the protection service, and any path or key that can't be
 * read is dropped without stopping the scan.
 */
using Microsoft.Win32;
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Utils;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// Finds what an app leaves behind. Each level also finds everything the levels before it find.
/// </summary>
public sealed class LeftoverScanService(SystemProtectionService protection)
{
    /// <summary>
    /// The same instance CleanupService uses, so the scan marks exactly what cleanup will later
    /// refuse.
    /// </summary>
    private readonly SystemProtectionService _protection = protection;

    /// <summary>
    /// Roots searched for a folder named after the app, directly or under a publisher folder; at
    /// Expert each of their direct subfolders is also checked by name.
    /// </summary>
    private static readonly Environment.SpecialFolder[] DataRoots =
    [
        Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86
    ];

    /// <summary>
    /// Full names with the hive written out, as OpenKey expects; the WOW6432Node path is listed
    /// separately because OpenKey always uses the 64-bit view.
    /// </summary>
    private static readonly string[] SoftwareKeys =
    [
        @"HKEY_CURRENT_USER\SOFTWARE",
        @"HKEY_LOCAL_MACHINE\SOFTWARE",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node"
    ];

    /// <summary>
    /// Runs the whole scan on the thread pool, since it walks folders and the registry.
    /// </summary>
    public Task<IReadOnlyList<LeftoverCandidate>> ScanAsync(InstalledApp app, ScanLevel level) =>
        Task.Run<IReadOnlyList<LeftoverCandidate>>(() => Scan(app, level));

    private List<LeftoverCandidate> Scan(InstalledApp app, ScanLevel level)
    {
        var result = new List<LeftoverCandidate>();
        // Shared by paths, keys and services, so a folder found both as the install location and
        // by name is listed once, keeping the earlier, higher confidence.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddPath(LeftoverKind kind, string path, MatchConfidence confidence, string reason)
        {
            try
            {
                // Full path without a trailing separator, so "C:\App\" and "C:\App" count as one
                // entry.
                var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                var exists = kind == LeftoverKind.Directory ? Directory.Exists(full) : File.Exists(full);
                if (exists && seen.Add(full))
                {
                    result.Add(LeftoverCandidate.Create(kind, full, confidence, reason, _protection.IsProtectedPath(full)));
                }
            }
            catch
            {
                // A path that can't be read is no candidate.
            }
        }

        void AddKey(string fullName, MatchConfidence confidence, string reason)
        {
            // OpenKey gives false for a missing or unreadable key, so only keys that really open
            // become candidates.
            if (!seen.Contains(fullName) && OpenKey(fullName, key => key is not null))
            {
                seen.Add(fullName);
                result.Add(LeftoverCandidate.Create(LeftoverKind.RegistryKey, fullName, confidence, reason, _protection.IsProtectedRegistryPath(fullName)));
            }
        }

        // Quotes and variables are removed first; an empty location skips the folder check and
        // later yields no name.
        var location = Environment.ExpandEnvironmentVariables(app.InstallLocation.Trim().Trim('"'));
        if (!string.IsNullOrWhiteSpace(location))
        {
            AddPath(LeftoverKind.Directory, location, MatchConfidence.High, "Thư mục cài đặt của ứng dụng.");
        }
        // Only classic apps carry an uninstall key path; Store packages skip this step.
        if (app.Kind == InstalledAppKind.Classic && !string.IsNullOrWhiteSpace(app.RegistryPath))
        {
            AddKey(app.RegistryPath, MatchConfidence.High, "Mục gỡ cài đặt của ứng dụng vẫn còn trong Registry.");
        }
        if (level == ScanLevel.Safe)
        {
            return result;
        }

        var names = Names(app, location);
        var publishers = Publishers(app);
        var roots = Resolve(DataRoots);
        // For an app named "Sketchpad" from "Blue Owl Labs", each root is checked for Sketchpad,
        // Blue Owl Labs\Sketchpad and Blue\Sketchpad.
        foreach (var root in roots)
        {
            foreach (var name in names)
            {
                AddPath(LeftoverKind.Directory, Path.Combine(root, name), MatchConfidence.Medium, "Thư mục dữ liệu mang tên ứng dụng.");
                foreach (var publisher in publishers)
                {
                    AddPath(LeftoverKind.Directory, Path.Combine(root, publisher, name), MatchConfidence.Medium, "Thư mục dữ liệu của nhà phát hành mang tên ứng dụng.");
                }
            }
        }

        // Start menu folders must match a name exactly; shortcuts are gathered from the whole
        // Start menu tree but only the top level of each desktop.
        var startMenus = Resolve([Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms]);
        var links = new List<string>();
        foreach (var startMenu in startMenus)
        {
            foreach (var name in names)
            {
                AddPath(LeftoverKind.Directory, Path.Combine(startMenu, name), MatchConfidence.Medium, "Thư mục Start menu mang tên ứng dụng.");
            }
            links.AddRange(Directory.EnumerateFiles(startMenu, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }));
        }
        foreach (var desktop in Resolve([Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory]))
        {
            links.AddRange(Directory.EnumerateFiles(desktop, "*.lnk", new EnumerationOptions { IgnoreInaccessible = true }));
        }
        foreach (var link in links)
        {
            // A shortcut matches when its file name starts with a name, so "Sketchpad Help.lnk"
            // matches "Sketchpad".
            if (names.Any(n => Path.GetFileName(link).StartsWith(n, StringComparison.OrdinalIgnoreCase)))
            {
                AddPath(LeftoverKind.Shortcut, link, MatchConfidence.Medium, "Shortcut mang tên ứng dụng.");
            }
        }

        foreach (var software in SoftwareKeys)
        {
            foreach (var name in names)
            {
                // Gives keys such as HKEY_CURRENT_USER\SOFTWARE\Sketchpad, plus one under each
                // publisher name.
                AddKey($@"{software}\{name}", MatchConfidence.Medium, "Khóa Registry mang tên ứng dụng.");
                foreach (var publisher in publishers)
                {
                    AddKey($@"{software}\{publisher}\{name}", MatchConfidence.Medium, "Khóa Registry của nhà phát hành mang tên ứng dụng.");
                }
            }
        }
        if (level == ScanLevel.Advanced)
        {
            return result;
        }

        if (!string.IsNullOrWhiteSpace(location))
        {
            foreach (var (service, image) in ServicesInside(location))
            {
                // Services are deduplicated by name, but their protection check uses the program
                // path.
                if (seen.Add(service))
                {
                    result.Add(LeftoverCandidate.Create(LeftoverKind.Service, service, MatchConfidence.High,
                        "Service chạy từ thư mục cài đặt của ứng dụng.", _protection.IsProtectedPath(image)));
                }
            }
        }
        foreach (var root in roots)
        {
            foreach (var directory in Directory.EnumerateDirectories(root, "*", new EnumerationOptions { IgnoreInaccessible = true }))
            {
                var folderName = Path.GetFileName(directory);
                // Exact matches were already added at Medium above, so only partial ones such as
                // "SketchpadCache" are added here, at Low.
                if (names.Any(n => folderName.Contains(n, StringComparison.OrdinalIgnoreCase) && !folderName.Equals(n, StringComparison.OrdinalIgnoreCase)))
                {
                    AddPath(LeftoverKind.Directory, directory, MatchConfidence.Low, "Thư mục có tên gần giống ứng dụng.");
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The install folder's name, DisplayName, and DisplayName cut before its first later word
    /// that starts with a digit or "(": "7-Zip 23.01 (x64)" also gives "7-Zip".
    /// </summary>
    private static List<string> Names(InstalledApp app, string location)
    {
        // The search starts at the second word, so the first word is never cut: "Sketchpad 2.1
        // (x64)" cuts at index 1 and gives "Sketchpad". A single word gives -1 and no extra name.
        var words = app.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cut = words.Length > 1 ? Array.FindIndex(words, 1, w => char.IsDigit(w[0]) || w[0] == '(') : -1;
        return Usable(
            Path.GetFileName(Path.TrimEndingDirectorySeparator(location)),
            app.DisplayName,
            cut > 0 ? string.Join(' ', words[..cut]) : string.Empty);
    }

    /// <summary>
    /// The full publisher and its first word; an empty publisher splits into one empty entry that
    /// Usable drops.
    /// </summary>
    private static List<string> Publishers(InstalledApp app) =>
        Usable(app.Publisher, app.Publisher.Trim().Split(' ')[0]);

    private static List<string> Usable(params string[] names) =>
        names.Select(n => n.Trim()).Where(n => n.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Special folders that don't resolve on this machine, or don't exist, are left out.
    /// </summary>
    private static List<string> Resolve(Environment.SpecialFolder[] folders) =>
        folders.Select(Environment.GetFolderPath).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Services whose program lies inside the install folder, with that program's path.
    /// </summary>
    private static List<(string Service, string Image)> ServicesInside(string location)
    {
        return OpenKey(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services", services =>
        {
            // The trailing separator keeps "C:\App" from matching a program in "C:\Apple".
            var inside = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)) + Path.DirectorySeparatorChar;
            var found = new List<(string, string)>();
            // A missing or unreadable Services key gives null here and an empty list from the
            // outer fallback.
            foreach (var name in services?.GetSubKeyNames() ?? [])
            {
                using var service = services!.OpenSubKey(name);
                var image = CommandLineParser.Split(Environment.ExpandEnvironmentVariables(service?.GetValue("ImagePath")?.ToString() ?? string.Empty)).Executable;
                if (image.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add((name, image));
                }
            }
            return found;
        }) ?? [];
    }

    /// <summary>
    /// Opens a key by its full name in the 64-bit view. A read that fails gives the default, so
    /// the rest of the scan still comes back.
    /// </summary>
    private static T? OpenKey<T>(string fullName, Func<RegistryKey?, T> read)
    {
        try
        {
            // A name without a backslash makes the slice throw, and an unsupported hive throws
            // too; both end in the catch and return default.
            var separator = fullName.IndexOf('\\');
            var hive = fullName[..separator].ToUpperInvariant() switch
            {
                "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
                "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
                _ => throw new InvalidOperationException("Registry hive không được hỗ trợ.")
            };
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            // A missing subkey opens as null, which read receives and must handle.
            using var key = baseKey.OpenSubKey(fullName[(separator + 1)..]);
            return read(key);
        }
        catch
        {
            return default;
        }
    }
}
