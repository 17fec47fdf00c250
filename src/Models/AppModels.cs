/*
 * Model types for the uninstaller. The enums classify apps, scan depth, uninstall mode, safety
 * level, leftover kind and match confidence. InstalledApp holds one app's raw data plus computed
 * text and flags for WPF binding. LeftoverCandidate is one leftover item the user can tick or
 * untick, and CleanupResult and CleanupHistoryEntry collect per-item outcomes. InstalledApp raises
 * PropertyChanged only from IconSource, and LeftoverCandidate only from IsSelected; every other
 * member is init-only, computed, or set without notification.
 */
using System.ComponentModel;

namespace SELVEZO.CleanUninstaller.Models;

public enum InstalledAppKind
{
    Classic,
    Store
}

public enum ScanLevel
{
    Safe,
    Advanced,
    Expert
}

public enum UninstallModeChoice
{
    BuiltIn,
    Safe,
    Normal,
    Super
}

public enum AppSafetyLevel
{
    Normal,
    Important,
    Protected
}

public enum LeftoverKind
{
    Directory,
    File,
    Shortcut,
    RegistryKey,
    Service
}

public enum MatchConfidence
{
    Low,
    Medium,
    High
}

public sealed class InstalledApp : INotifyPropertyChanged
{
    private System.Windows.Media.ImageSource? _iconSource;

    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public InstalledAppKind Kind { get; init; }
    public string Publisher { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string InstallLocation { get; init; } = string.Empty;
    public string UninstallString { get; init; } = string.Empty;
    public string QuietUninstallString { get; init; } = string.Empty;
    public string RegistryPath { get; init; } = string.Empty;
    public string PackageFullName { get; init; } = string.Empty;
    public string DisplayIconPath { get; init; } = string.Empty;
    public string ReleaseType { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Website { get; init; } = string.Empty;
    public long EstimatedSizeBytes { get; init; }
    public DateTime? InstallDate { get; init; }
    public bool SystemComponentHint { get; init; }
    /// <summary>
    /// These three, along with SafetyReason, can be assigned after construction, but their setters
    /// raise no PropertyChanged, so bound views will not refresh on a later change.
    /// </summary>
    public bool BuiltInOrOemHint { get; set; }
    public bool UninstallerMissing { get; set; }
    public AppSafetyLevel SafetyLevel { get; set; }
    public string SafetyReason { get; set; } = "Ứng dụng thông thường.";

    /// <summary>Icon thật do Windows cung cấp (Shell/UWP). Null → dùng avatar chữ cái dự phòng.</summary>
    public System.Windows.Media.ImageSource? IconSource
    {
        get => _iconSource;
        set
        {
            // Assigning the same image instance again returns early, so no redundant change event
            // is raised.
            if (ReferenceEquals(_iconSource, value))
                return;

            _iconSource = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconSource)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private static readonly string[] AvatarColors =
    [
        "#C2581C", "#2A5590", "#1E6B3C", "#7A4AA8",
        "#A3366B", "#0F6E78", "#875A00", "#4F5B66"
    ];

    public string AvatarLetter
    {
        get
        {
            // The first letter or digit wins, so "7-Zip" gives "7" and "(beta)" gives "B". A name
            // with neither gives "?".
            foreach (char character in DisplayName)
            {
                if (char.IsLetterOrDigit(character))
                    return char.ToUpperInvariant(character).ToString();
            }
            return "?";
        }
    }

    private System.Windows.Media.SolidColorBrush? _avatarBrush;

    // Màu ổn định, phân biệt theo tên ứng dụng (cùng tên luôn ra cùng màu).
    public System.Windows.Media.SolidColorBrush AvatarBrush
    {
        get
        {
            // The brush is built once and cached. This stays correct because DisplayName is
            // init-only.
            if (_avatarBrush is not null)
                return _avatarBrush;

            // A multiply-by-31 hash over the lowercased name, so case does not change the colour.
            // Unchecked lets it wrap on overflow. Example: "a" gives 17*31+97 = 624, and 624 % 8 =
            // 0 picks "#C2581C". An empty name keeps 17 and picks index 1.
            int hash = 17;
            foreach (char character in DisplayName.ToLowerInvariant())
                hash = unchecked((hash * 31) + character);

            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    AvatarColors[(hash & int.MaxValue) % AvatarColors.Length]));
            // A frozen brush is immutable, so it can be shared and read from any thread.
            brush.Freeze();
            return _avatarBrush = brush;
        }
    }

    /// <summary>
    /// Zero or unknown size shows a dash. From 1 GiB up it shows one decimal in GB, otherwise whole
    /// MB. Example: 1,610,612,736 bytes gives "1.5 GB", and 500,000 bytes rounds to "0 MB". The
    /// number format follows the current culture.
    /// </summary>
    public string EstimatedSizeText =>
        EstimatedSizeBytes <= 0
            ? "—"
            : EstimatedSizeBytes >= 1024L * 1024 * 1024
                ? $"{EstimatedSizeBytes / 1024.0 / 1024 / 1024:0.0} GB"
                : $"{EstimatedSizeBytes / 1024.0 / 1024:0} MB";

    public string KindText => Kind == InstalledAppKind.Store ? "Ứng dụng Microsoft Store" : "Ứng dụng desktop";

    public string SourceText => string.IsNullOrWhiteSpace(Source) ? KindText : $"{KindText} · {Source}";

    // Store dùng định danh nội bộ CN=<GUID> dài và khó hiểu, nên hiển thị gọn hơn.
    public string PublisherDisplay =>
        Kind == InstalledAppKind.Store && Publisher.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
            ? "Gói Microsoft Store"
            : Publisher;

    public bool IsStorePackage => Kind == InstalledAppKind.Store;

    public string InstallDateText => InstallDate.HasValue ? InstallDate.Value.ToString("dd/MM/yyyy") : "Không rõ";

    public string InstallDateShort => InstallDate.HasValue ? InstallDate.Value.ToString("dd/MM/yyyy") : "—";

    /// <summary>
    /// Only the date part is compared, so an install on the boundary day counts, whatever its time.
    /// The window is today minus seven days inclusive.
    /// </summary>
    public bool IsRecent7Days => InstallDate.HasValue && InstallDate.Value.Date >= DateTime.Today.AddDays(-7);

    public bool IsRecent30Days => InstallDate.HasValue && InstallDate.Value.Date >= DateTime.Today.AddDays(-30);

    public bool IsProtected => SafetyLevel == AppSafetyLevel.Protected;

    public bool IsImportant => SafetyLevel == AppSafetyLevel.Important;

    /// <summary>
    /// Important apps can still go through a standard uninstall, but only Normal apps allow deep
    /// cleaning of leftovers.
    /// </summary>
    public bool CanStandardUninstall => !IsProtected;

    public bool CanDeepClean => SafetyLevel == AppSafetyLevel.Normal;

    /// <summary>
    /// A Store app needs a package full name. A desktop app needs either uninstall string, normal
    /// or quiet.
    /// </summary>
    public bool IsRemovable => Kind == InstalledAppKind.Store
        ? !string.IsNullOrWhiteSpace(PackageFullName)
        : !string.IsNullOrWhiteSpace(UninstallString) || !string.IsNullOrWhiteSpace(QuietUninstallString);

    public string SafetyLabel => SafetyLevel switch
    {
        AppSafetyLevel.Protected => "HỆ THỐNG",
        AppSafetyLevel.Important => "QUAN TRỌNG",
        _ => "AN TOÀN"
    };

    public string SafetyTitle => SafetyLevel switch
    {
        AppSafetyLevel.Protected => "Được bảo vệ – SELVEZO không gỡ mục này",
        AppSafetyLevel.Important => "Quan trọng – chỉ gỡ bằng trình gỡ chính thức",
        _ => "An toàn để gỡ và dọn phần dư"
    };
}

public sealed class LeftoverCandidate : INotifyPropertyChanged
{
    private bool _isSelected;

    public LeftoverKind Kind { get; init; }
    public string Target { get; init; } = string.Empty;
    public MatchConfidence Confidence { get; init; }
    public string Reason { get; init; } = string.Empty;
    public bool IsProtected { get; init; }
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A protected candidate ignores every assignment, so it can never become selected. An
            // unchanged value also returns without an event.
            if (_isSelected == value || IsProtected)
                return;

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public string KindLabel => Kind switch
    {
        LeftoverKind.Directory => "Thư mục",
        LeftoverKind.File => "Tệp",
        LeftoverKind.Shortcut => "Shortcut",
        LeftoverKind.RegistryKey => "Registry",
        LeftoverKind.Service => "Service",
        _ => Kind.ToString()
    };

    public string ConfidenceLabel => Confidence switch
    {
        MatchConfidence.High => "cao",
        MatchConfidence.Medium => "trung bình",
        _ => "thấp"
    };

    public string ProtectionLabel => IsProtected ? "Được bảo vệ" : "Có thể xóa";
    public bool CanSelect => !IsProtected;

    // Icon dạng Segoe MDL2 để biết ngay loại bằng chứng gì sẽ bị xóa.
    public string KindGlyph => Kind switch
    {
        LeftoverKind.Directory => "\uE8B7",
        LeftoverKind.File => "\uE8A5",
        LeftoverKind.Shortcut => "\uE71B",
        LeftoverKind.RegistryKey => "\uE943",
        LeftoverKind.Service => "\uE713",
        _ => "\uE8A5",
    };

    /// <summary>
    /// The initializer writes _isSelected directly, skipping the setter and its event. Only
    /// unprotected High-confidence items start selected. For example, a Medium match starts
    /// unticked, and a protected High match stays unticked permanently.
    /// </summary>
    public static LeftoverCandidate Create(LeftoverKind kind, string target, MatchConfidence confidence, string reason, bool isProtected = false) =>
        new()
        {
            Kind = kind,
            Target = target,
            Confidence = confidence,
            Reason = reason,
            IsProtected = isProtected,
            _isSelected = !isProtected && confidence == MatchConfidence.High
        };

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Same shape as CleanupResult's data plus the time and app name, without the restore-point message
/// or the computed counts.
/// </summary>
public sealed class CleanupHistoryEntry
{
    public DateTime Timestamp { get; init; }
    public string AppName { get; init; } = string.Empty;
    public bool RestorePointCreated { get; init; }
    public string BackupDirectory { get; init; } = string.Empty;
    public List<CleanupItemResult> Items { get; init; } = [];
}

public sealed class CleanupResult
{
    public bool RestorePointCreated { get; init; }
    public string RestorePointMessage { get; init; } = string.Empty;
    public string BackupDirectory { get; init; } = string.Empty;
    /// <summary>
    /// Both counts walk Items on every read, so they always reflect the current list contents.
    /// </summary>
    public int SuccessCount => Items.Count(x => x.Success);
    public int FailureCount => Items.Count(x => !x.Success);
    public List<CleanupItemResult> Items { get; init; } = [];
}
