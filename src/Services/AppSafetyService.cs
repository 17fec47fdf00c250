/*
 * Assigns each installed app a safety level with a user-facing reason, and flags likely built-in
 * or OEM software. Assess runs ordered checks on the trimmed, lower-cased display name and
 * publisher, the system-component flag, the install location and the package kind. It returns at
 * the first match, so every Protected rule beats every Important rule, and Normal is the fallback.
 * Apply writes that result and the OEM hint onto the app object itself.
 */
using SELVEZO.CleanUninstaller.Models;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// Classifies installed apps by damage potential, not by user likelihood to uninstall.
/// </summary>
public sealed class AppSafetyService
{
    /// <summary>
    /// Lower-case substrings matched anywhere in the lowered display name. A name containing
    /// "windows defender" is Protected whatever surrounds it.
    /// </summary>
    private static readonly string[] ProtectedNameTokens =
    [
        "windows security",
        "windows defender",
        "windows shell",
        "windows start experience",
        "windows feature experience",
        "windows web experience",
        "windows setup",
        "windows installer",
        "microsoft update health tools",
        "microsoft edge webview2 runtime"
    ];

    /// <summary>
    /// Substrings of the lowered display name that mark the app Important. The broad tokens
    /// "runtime" and "redistributable" match any name containing them. They are only reached after
    /// every Protected rule has failed.
    /// </summary>
    private static readonly string[] ImportantNameTokens =
    [
        "microsoft visual c++",
        ".net runtime",
        "windows desktop runtime",
        "asp.net core runtime",
        "directx",
        "java runtime",
        "openal",
        "redistributable",
        "runtime",
        "chipset",
        "graphics driver",
        "display driver",
        "audio driver",
        "bluetooth driver",
        "wireless driver",
        "network driver",
        "driver package"
    ];

    private static readonly string[] HardwarePublishers =
    [
        "intel",
        "nvidia",
        "advanced micro devices",
        "amd",
        "realtek",
        "qualcomm",
        "broadcom",
        "synaptics"
    ];

    /// <summary>
    /// Used only by IsBuiltInOrOem; these tokens never change the safety level.
    /// </summary>
    private static readonly string[] OemPublisherTokens =
    [
        "asustek",
        "asus",
        "acer",
        "dell",
        "lenovo",
        "hewlett",
        "hp inc",
        "micro-star",
        "msi co",
        "gigabyte",
        "alienware",
        "razer"
    ];

    public AppSafetyAssessment Assess(InstalledApp app)
    {
        // Both strings are trimmed and lowered once, so every check below compares them against
        // lower-case tokens.
        var nameL = app.DisplayName.Trim().ToLowerInvariant();
        var publisherL = app.Publisher.Trim().ToLowerInvariant();

        if (app.SystemComponentHint)
        {
            return new AppSafetyAssessment(AppSafetyLevel.Protected,
                "Ứng dụng được Windows đánh dấu là SystemComponent. SELVEZO không cho xóa để tránh ảnh hưởng hệ thống.");
        }

        if (IsWindowsLocation(app.InstallLocation))
        {
            return new AppSafetyAssessment(AppSafetyLevel.Protected,
                "Vị trí cài đặt nằm trong thư mục Windows. Thành phần này được bảo vệ khỏi thao tác gỡ/xóa sâu.");
        }

        if (ProtectedNameTokens.Any(t => nameL.Contains(t)))
        {
            return new AppSafetyAssessment(AppSafetyLevel.Protected,
                "Tên ứng dụng khớp với thành phần Windows/runtime nền quan trọng. SELVEZO khóa thao tác xóa.");
        }

        // A Microsoft-published app is Protected only when its name starts with "microsoft
        // windows" or "windows ". "Windows Terminal" is therefore protected. "Microsoft Visual C++
        // 2015 Redistributable" falls through to the Important tokens.
        if (publisherL.Contains("microsoft"))
        {
            if (nameL.StartsWith("microsoft windows") || nameL.StartsWith("windows "))
            {
                return new AppSafetyAssessment(AppSafetyLevel.Protected,
                    "Thành phần Windows do Microsoft phát hành được đánh dấu bảo vệ.");
            }
        }

        if (ImportantNameTokens.Any(t => nameL.Contains(t)))
        {
            return new AppSafetyAssessment(AppSafetyLevel.Important,
                "Runtime/driver/thành phần dùng chung có thể được phần mềm khác phụ thuộc. Chỉ nên gỡ bằng uninstaller chính thức khi thật sự cần.");
        }

        // Catches drivers whose names miss the Important tokens. Publisher "Realtek Semiconductor"
        // with the name "Realtek USB Driver" contains "realtek" and "driver", so it becomes
        // Important.
        if (HardwarePublishers.Any(t => publisherL.Contains(t)) && nameL.Contains("driver"))
        {
            return new AppSafetyAssessment(AppSafetyLevel.Important,
                "Driver phần cứng có thể ảnh hưởng âm thanh, mạng, đồ họa hoặc thiết bị. SELVEZO không cho quét/xóa sâu tự động.");
        }

        // The name is already lowered, so both Store family prefixes are checked in lower case.
        if (app.Kind == InstalledAppKind.Store && nameL.StartsWith("microsoft.windows."))
        {
            return new AppSafetyAssessment(AppSafetyLevel.Important,
                "Ứng dụng thuộc họ Microsoft Windows Store. SELVEZO hạn chế thao tác xóa sâu.");
        }
        if (app.Kind == InstalledAppKind.Store && nameL.StartsWith("microsoftwindows."))
        {
            return new AppSafetyAssessment(AppSafetyLevel.Important,
                "Ứng dụng thuộc họ Microsoft Windows Store. SELVEZO hạn chế thao tác xóa sâu.");
        }


        return new AppSafetyAssessment(AppSafetyLevel.Normal,
            "Ứng dụng thông thường. Có thể dùng các chế độ gỡ và quét phần dư có kiểm soát.");
    }

    public void Apply(InstalledApp app)
    {
        var assessment = Assess(app);
        app.SafetyLevel = assessment.Level;
        app.SafetyReason = assessment.Reason;
        app.BuiltInOrOemHint = IsBuiltInOrOem(app);
    }

    /// <summary>
    /// True when the publisher contains an OEM token, or when a Store package with a Microsoft
    /// publisher has no install date; anything else is false.
    /// </summary>
    private static bool IsBuiltInOrOem(InstalledApp app)
    {
        var publisher = app.Publisher.Trim().ToLowerInvariant();
        if (OemPublisherTokens.Any(t => publisher.Contains(t)))
        {
            return true;
        }
        if (app.Kind == InstalledAppKind.Store && publisher.Contains("microsoft"))
        {
            // Microsoft Store packages without explicit product install dates are usually built-in/OEM bundled apps.
            if (app.InstallDate is null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Strips quotes, expands environment variables, normalises both paths and trims trailing
    /// separators before comparing. With Windows at C:\Windows, "%SystemRoot%\System32\" matches,
    /// while "C:\WindowsApps" does not because the prefix test appends a separator. Empty input or
    /// any exception gives false.
    /// </summary>
    private static bool IsWindowsLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            return false;
        }

        try
        {
            var windows = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidate = Path.GetFullPath(Environment.ExpandEnvironmentVariables(location.Trim().Trim('"')))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return candidate.Equals(windows, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
