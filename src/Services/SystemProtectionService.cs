/*
 * Decides whether a file-system path or a registry key path must be kept from deletion. The
 * constructor resolves the relevant shell folders once and builds a list of paths that are
 * protected only on an exact match. IsProtectedPath normalizes its input with Full, then checks
 * drive roots, then whole protected subtrees, then that exact list. IsProtectedRegistryPath
 * expands the HKLM and HKCU abbreviations and works by string comparison alone, without opening
 * the registry. Both methods answer true (protected) for empty input, and IsProtectedPath also
 * answers true when the path cannot be resolved.
 */
using System.IO;

namespace SELVEZO.CleanUninstaller.Services;

public sealed class SystemProtectionService
{
    /// <summary>
    /// These folders are matched only exactly, so an application's own subfolder under Program
    /// Files or AppData can still be removed while the shared folder itself cannot.
    /// </summary>
    private static readonly Environment.SpecialFolder[] SharedSpecialFolders =
    {
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.DesktopDirectory,
        Environment.SpecialFolder.CommonDesktopDirectory,
        Environment.SpecialFolder.StartMenu,
        Environment.SpecialFolder.CommonStartMenu,
        Environment.SpecialFolder.Programs,
        Environment.SpecialFolder.CommonPrograms,
        Environment.SpecialFolder.Startup,
        Environment.SpecialFolder.CommonStartup,
        Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.CommonDocuments,
        Environment.SpecialFolder.MyPictures,
        Environment.SpecialFolder.MyMusic,
        Environment.SpecialFolder.MyVideos,
        Environment.SpecialFolder.Templates,
        Environment.SpecialFolder.Favorites,
        Environment.SpecialFolder.CommonProgramFiles,
        Environment.SpecialFolder.CommonProgramFilesX86
    };

    /// <summary>
    /// Normalized full paths that are protected only on a case-insensitive exact match; they are
    /// built once in the constructor, with no empty entries and no duplicates.
    /// </summary>
    private readonly string[] _exactProtected;
    /// <summary>
    /// Each of these folders is resolved once when the object is created; SafeFull turns a folder
    /// that is unknown or cannot be resolved into an empty string, which the checks below treat as
    /// absent.
    /// </summary>
    private readonly string _windows = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
    private readonly string _programFiles = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
    private readonly string _programFilesX86 = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
    private readonly string _programData = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
    private readonly string _appData = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
    private readonly string _localAppData = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    private readonly string _profile = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public SystemProtectionService()
    {
        var exact = new List<string>();
        // A special folder that resolves to nothing on this machine is skipped rather than added
        // as an empty entry.
        foreach (var folder in SharedSpecialFolders)
        {
            var path = SafeFull(Environment.GetFolderPath(folder));
            if (!string.IsNullOrWhiteSpace(path))
            {
                exact.Add(path);
            }
        }

        // Tải về là vùng chia sẻ theo người dùng và Downloads hiện không nằm trong
        // SpecialFolder direct enum. Giữ bảo vệ ở root và thư mục Downloads trực tiếp;
        // không chặn cây con do người dùng tạo bên dưới Downloads.
        if (!string.IsNullOrWhiteSpace(_profile))
        {
            exact.Add(SafeFull(Path.Combine(_profile, "Downloads")));
            // The parent of the profile, for example C:\Users for C:\Users\me, is also locked, but
            // only exactly, not the folders under it.
            var usersRoot = Path.GetDirectoryName(_profile);
            if (!string.IsNullOrWhiteSpace(usersRoot))
            {
                exact.Add(SafeFull(usersRoot));
            }
        }

        // Chỉ chặn chính thư mục Microsoft; các thư mục con vẫn được phép gỡ
        // để giữ tương thích với phần mềm cũ.
        foreach (var baseDir in new[] { _programFiles, _programFilesX86, _programData, _appData, _localAppData })
        {
            if (!string.IsNullOrWhiteSpace(baseDir))
            {
                exact.Add(SafeFull(Path.Combine(baseDir, "Microsoft")));
            }
        }

        if (!string.IsNullOrWhiteSpace(_localAppData))
        {
            // Packages, Programs and Temp under local app data are locked only as folders, so a
            // leftover subfolder inside any of them can still be removed.
            exact.Add(SafeFull(Path.Combine(_localAppData, "Packages")));
            exact.Add(SafeFull(Path.Combine(_localAppData, "Programs")));
            exact.Add(SafeFull(Path.Combine(_localAppData, "Temp")));
        }

        // Entries that SafeFull emptied are dropped, and the same folder reached through two
        // special folders collapses to one entry.
        _exactProtected = exact
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns true to refuse deletion. Subtree checks come before the exact list because a path
    /// deep inside Windows would never equal any exact entry.
    /// </summary>
    public bool IsProtectedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        string full;
        try
        {
            // Full can throw on malformed input such as illegal characters, and such a path is
            // refused rather than passed on.
            full = Full(path);
        }
        catch
        {
            return true;
        }

        // Root ổ đĩa.
        var root = Path.GetPathRoot(full);
        // Full keeps the separator of a bare root, so C:\ compares equal to its own root, while
        // C:\Tools has the root C:\ and does not.
        if (!string.IsNullOrWhiteSpace(root) && Same(full, Full(root)))
        {
            return true;
        }

        // Windows và subtree phải khóa để tránh làm Explorer/phần mềm khởi động lỗi.
        if (InsideOrSame(full, _windows))
        {
            return true;
        }

        // The x86 folder is tested for emptiness first, because combining an empty base with
        // Common Files would give a relative path that resolves against the current directory.
        if (InsideOrSame(full, Path.Combine(_programFiles, "WindowsApps")) ||
            InsideOrSame(full, Path.Combine(_programFiles, "Windows Defender")) ||
            InsideOrSame(full, Path.Combine(_programFiles, "Common Files")) ||
            (!string.IsNullOrWhiteSpace(_programFilesX86) && InsideOrSame(full, Path.Combine(_programFilesX86, "Common Files"))) ||
            InsideOrSame(full, Path.Combine(_programData, "Microsoft", "Windows")))
        {
            return true;
        }

        // Only exact equality counts here, so C:\Program Files is refused while C:\Program
        // Files\Vendor passes.
        return _exactProtected.Any(x => Same(full, x));
    }

    /// <summary>
    /// Returns true to refuse deletion. An allowed key must lie under SOFTWARE of HKLM or HKCU,
    /// must not be a known system key, and must have at least three segments; leftover Uninstall
    /// subkeys are explicitly allowed.
    /// </summary>
    public bool IsProtectedRegistryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        // Trailing backslashes are removed so that HKLM\SOFTWARE\ and HKLM\SOFTWARE compare the
        // same in the exact checks below.
        string p = path.Trim().TrimEnd('\\');

        // The length-or-backslash test stops a name that merely begins with HKLM from being
        // expanded. For example, hklm\Software\Foo becomes HKEY_LOCAL_MACHINE\Software\Foo.
        if (p.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) && (p.Length == 4 || p[4] == '\\'))
        {
            p = "HKEY_LOCAL_MACHINE" + p[4..];
        }
        else if (p.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase) && (p.Length == 4 || p[4] == '\\'))
        {
            p = "HKEY_CURRENT_USER" + p[4..];
        }

        // Hive roots and top-level system keys are refused on an exact match.
        if (new[]
        {
            @"HKEY_LOCAL_MACHINE",
            @"HKEY_CURRENT_USER",
            @"HKEY_LOCAL_MACHINE\SOFTWARE",
            @"HKEY_CURRENT_USER\SOFTWARE",
            @"HKEY_LOCAL_MACHINE\SYSTEM",
            @"HKEY_LOCAL_MACHINE\HARDWARE",
            @"HKEY_LOCAL_MACHINE\SECURITY",
            @"HKEY_LOCAL_MACHINE\SAM"
        }.Any(x => p.Equals(x, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Only the exact direct child is matched. HKLM\SOFTWARE\Microsoft is refused here, while
        // HKLM\SOFTWARE\Microsoft\Foo goes on to the later checks.
        string[] systemChildren = { "Microsoft", "WOW6432Node", "Classes", "Clients", "Policies", "RegisteredApplications", @"Wow6432Node\Microsoft" };
        string[] hives = { @"HKEY_LOCAL_MACHINE\SOFTWARE\", @"HKEY_CURRENT_USER\SOFTWARE\", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" };
        foreach (var hive in hives)
        {
            if (systemChildren.Any(x => p.Equals(hive + x, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        // Any other hive, any other abbreviation such as HKCR, and any HKLM or HKCU key outside
        // SOFTWARE is refused.
        if (!p.StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\", StringComparison.OrdinalIgnoreCase) &&
            !p.StartsWith(@"HKEY_CURRENT_USER\SOFTWARE\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Khóa Uninstall dư luôn được phép xóa.
        if (p.Contains(@"\Microsoft\Windows\CurrentVersion\Uninstall\", StringComparison.OrdinalIgnoreCase))
        {
            // The pattern needs a backslash after Uninstall, so only subkeys match. The Uninstall
            // key itself, whose trailing separator was trimmed, falls through and is then refused
            // by the Microsoft\Windows rule.
            return false;
        }

        // A backslash is appended first so that a key ending in the segment also matches. For
        // example, HKCU\SOFTWARE\Classes becomes HKCU\SOFTWARE\Classes\ and contains \Classes\.
        if (new[] { @"\Classes\", @"\Policies\", @"\Microsoft\Windows\", @"\Microsoft\Windows NT\" }
                .Any(x => (p + "\\").Contains(x, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // For example, HKEY_CURRENT_USER\SOFTWARE\Vendor splits into three parts and is allowed.
        var parts = p.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 3;
    }

    /// <summary>
    /// Behaves like Full but returns an empty string instead of throwing, so field initializers and
    /// the constructor cannot fail on an unusual folder.
    /// </summary>
    private static string SafeFull(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        try
        {
            return Full(value);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string Full(string value)
    {
        // Environment variables are expanded before the path is resolved, so %LOCALAPPDATA%\Temp\
        // turns into an absolute path.
        var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
        var root = Path.GetPathRoot(full);
        // A bare root keeps its separator, because trimming C:\ to C: would make it a
        // drive-relative path.
        if (!string.IsNullOrWhiteSpace(root) && string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
        {
            return full;
        }

        // For example, C:\Users\me\AppData\Local\Temp\ becomes C:\Users\me\AppData\Local\Temp.
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Expects path to be already normalized by Full. An empty root never contains anything.
    /// </summary>
    private static bool InsideOrSame(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var full = Full(root);
        // Appending the separator keeps siblings with a shared prefix apart: C:\WindowsOld is not
        // inside C:\Windows, but C:\Windows\System32 is.
        return Same(path, full) || path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
