/*
 * Lists installed desktop apps from the registry and Store packages, and drives uninstalling them
 * and cleaning what they leave behind. LoadAppsAsync rates each app with AppSafetyService before
 * it enters _apps, and icons are filled in after the list is shown. One collection view over _apps
 * filters through Matches and sorts through ApplyView, using settings that are saved whenever they
 * change. Both Uninstall_Click and Scan_Click go through CleanLeftoversAsync, which scans, shows a
 * preview dialog, cleans and reports. The constructor assigns _view last, and the change handlers
 * return early while it is still null.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELVEZO.CleanUninstaller.Models;
using SELVEZO.CleanUninstaller.Services;

namespace SELVEZO.CleanUninstaller;

public partial class MainWindow
{
    /// <summary>
    /// Feeds the mode combo box and also supplies the label shown in the uninstall confirmation and
    /// in the cleanup preview, so every UninstallModeChoice used anywhere needs an entry here.
    /// </summary>
    private static readonly Dictionary<UninstallModeChoice, string> ModeLabels = new()
    {
        [UninstallModeChoice.BuiltIn] = "Chỉ trình gỡ của ứng dụng",
        [UninstallModeChoice.Safe] = "An toàn (quét phần dư cơ bản)",
        [UninstallModeChoice.Normal] = "Thường (quét phần dư mở rộng)",
        [UninstallModeChoice.Super] = "Siêu sạch (quét phần dư chuyên sâu)"
    };

    /// <summary>
    /// Maps the Tag of a SortBox item to the InstalledApp property the view sorts on. ApplyView
    /// indexes this directly, so a stored SortField outside these four keys would throw there.
    /// </summary>
    private static readonly Dictionary<string, string> SortProperties = new()
    {
        ["Name"] = nameof(InstalledApp.DisplayName),
        ["Publisher"] = nameof(InstalledApp.PublisherDisplay),
        ["Size"] = nameof(InstalledApp.EstimatedSizeBytes),
        ["InstallDate"] = nameof(InstalledApp.InstallDate)
    };

    /// <summary>
    /// The full, unfiltered list; the status line compares its count with what _view currently
    /// shows.
    /// </summary>
    private readonly ObservableCollection<InstalledApp> _apps = [];
    private readonly ICollectionView _view;
    /// <summary>
    /// Loaded once when the window is built and written back by ViewSetting_Changed on every
    /// change.
    /// </summary>
    private readonly UiSettings _settings = UiSettingsService.Load();
    private readonly AppSafetyService _safety = new();
    private readonly RegistryDiscoveryService _registry = new();
    private readonly AppxDiscoveryService _appx = new();
    private readonly AppIconService _icons = new();
    private readonly UninstallService _uninstall = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it needs the protection service it
    /// shares with _cleanup.
    /// </summary>
    private readonly LeftoverScanService _scan;
    private readonly CleanupService _cleanup;

    public MainWindow()
    {
        InitializeComponent();

        // One protection service guards both the scan and the cleanup.
        var protection = new SystemProtectionService();
        _scan = new LeftoverScanService(protection);
        _cleanup = new CleanupService(protection);

        ModeBox.ItemsSource = ModeLabels;
        // Safe is the mode the window starts with.
        ModeBox.SelectedValue = UninstallModeChoice.Safe;
        // Index 0 falls into the show-everything arm of Matches.
        FilterBox.SelectedIndex = 0;
        // An unknown stored value falls back to the default.
        _settings.SortField = Select(SortBox, _settings.SortField, "Name");
        _settings.ViewMode = Select(ViewBox, _settings.ViewMode, "List");
        _settings.TileSize = Select(TileSizeBox, _settings.TileSize, "Medium");
        SortDescendingBox.IsChecked = _settings.SortDescending;

        // The view is set last, so the handlers above skip their work until everything is in place.
        _view = CollectionViewSource.GetDefaultView(_apps);
        // Filtering must be in place before the list binds, or all items would show until the
        // first filter change.
        _view.Filter = Matches;
        AppList.ItemsSource = _view;
        // Applies the sort, template and tile width from the loaded settings before anything is
        // shown.
        ApplyView();
    }

    /// <summary>
    /// Selects the item whose Tag equals value, otherwise the item tagged fallback, and returns
    /// that tag. First throws if no item carries the fallback tag, so each combo box must hold one.
    /// </summary>
    private static string Select(ComboBox box, string value, string fallback)
    {
        var item = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value))
            ?? box.Items.Cast<ComboBoxItem>().First(i => Equals(i.Tag, fallback));
        box.SelectedItem = item;
        return (string)item.Tag;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadAppsAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAppsAsync();

    /// <summary>
    /// Disables Refresh while loading so two loads can't clear and fill _apps at the same time; the
    /// finally block turns it back on whether or not loading threw.
    /// </summary>
    private async Task LoadAppsAsync()
    {
        RefreshButton.IsEnabled = false;
        StatusText.Text = "Đang tải… (danh sách ứng dụng Microsoft Store có thể mất tới 45 giây)";
        try
        {
            var desktop = Task.Run(_registry.GetDesktopApps);
            var store = _appx.GetUserAppsAsync();
            // Both tasks are already running here, so the registry read overlaps the Store query;
            // desktop apps come first in the combined list.
            var apps = (await desktop).Concat(await store).ToList();
            _apps.Clear();
            foreach (var app in apps)
            {
                // The rating is applied before the app joins the collection, so the first display
                // already shows it.
                _safety.Apply(app);
                _apps.Add(app);
            }
            // The status is updated before icons load, so the list is usable while icons appear
            // one by one.
            UpdateStatus();
            await _icons.LoadAsync(apps);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Maps the filter index to a test: 1 classic apps, 2 Store packages, 3 and 4 recent installs,
    /// 5 built-in or OEM hints; 0 and any other index keep every app.
    /// </summary>
    private bool Matches(object item)
    {
        var app = (InstalledApp)item;
        return FilterBox.SelectedIndex switch
        {
            1 => app.Kind == InstalledAppKind.Classic,
            2 => app.IsStorePackage,
            3 => app.IsRecent7Days,
            4 => app.IsRecent30Days,
            5 => app.BuiltInOrOemHint,
            _ => true
        };
    }

    private void UpdateStatus()
    {
        // Counts the filtered view against the full list, for example 12 shown out of 140 loaded.
        StatusText.Text = $"Hiển thị {_view.Cast<object>().Count()} / {_apps.Count} ứng dụng";
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires while the constructor sets FilterBox.SelectedIndex, before _view
        // exists.
        if (_view is null)
        {
            return;
        }
        _view.Refresh();
        UpdateStatus();
    }

    /// <summary>
    /// Reads all four view controls at once, so one change saves the complete settings and
    /// reapplies them.
    /// </summary>
    private void ViewSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_view is null)
        {
            return;
        }
        _settings.SortField = (string)((ComboBoxItem)SortBox.SelectedItem).Tag;
        _settings.SortDescending = SortDescendingBox.IsChecked == true;
        _settings.ViewMode = (string)((ComboBoxItem)ViewBox.SelectedItem).Tag;
        _settings.TileSize = (string)((ComboBoxItem)TileSizeBox.SelectedItem).Tag;
        UiSettingsService.Save(_settings);
        ApplyView();
    }

    private void ApplyView()
    {
        // Clearing first keeps exactly one sort rule instead of piling up one per change.
        _view.SortDescriptions.Clear();
        _view.SortDescriptions.Add(new SortDescription(
            SortProperties[_settings.SortField],
            _settings.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending));

        var tiles = _settings.ViewMode == "Tiles";
        AppList.ItemTemplate = (DataTemplate)FindResource(tiles ? "TileTemplate" : "RowTemplate");
        AppList.ItemsPanel = (ItemsPanelTemplate)FindResource(tiles ? "TilesPanel" : "RowsPanel");
        // Small tiles are 150 wide and Large 290; Medium and any unknown value get 210.
        Resources["TileWidth"] = _settings.TileSize switch
        {
            "Small" => 150.0,
            "Large" => 290.0,
            _ => 210.0
        };
    }

    private void AppList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var app = AppList.SelectedItem as InstalledApp;
        // A null selection fails both patterns, so both buttons turn off when nothing is selected.
        UninstallButton.IsEnabled = app is { CanStandardUninstall: true, IsRemovable: true };
        ScanButton.IsEnabled = app is { CanDeepClean: true };
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if (AppList.SelectedItem is not InstalledApp app)
        {
            return;
        }

        // The mode is read once here so the confirmation and any later cleanup use the same one.
        var mode = (UninstallModeChoice)ModeBox.SelectedValue;
        if (MessageBox.Show(this, $"Gỡ cài đặt {app.DisplayName}?\n\nChế độ: {ModeLabels[mode]}", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        StatusText.Text = "Đang gỡ " + app.DisplayName + "…";
        var result = await _uninstall.UninstallAsync(app, QuietBox.IsChecked == true);
        // The app leaves the list only if the uninstaller succeeded and its registry entry is
        // gone, so an uninstaller that reports success but leaves the entry keeps the app visible.
        if (result.Success && !UninstallService.IsStillRegistered(app))
        {
            _apps.Remove(app);
        }
        UpdateStatus();
        MessageBox.Show(this, result.Message, Title, MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

        // BuiltIn runs only the app's own uninstaller; the other modes go on to the leftover scan
        // when the app allows deep cleaning.
        if (result.Success && mode != UninstallModeChoice.BuiltIn && app.CanDeepClean)
        {
            await CleanLeftoversAsync(app, mode);
        }
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (AppList.SelectedItem is InstalledApp app)
        {
            await CleanLeftoversAsync(app, (UninstallModeChoice)ModeBox.SelectedValue);
        }
    }

    private async Task CleanLeftoversAsync(InstalledApp app, UninstallModeChoice mode)
    {
        // Normal maps to Advanced and Super to Expert; Safe and BuiltIn both scan at Safe, so Scan
        // with BuiltIn selected still runs the basic scan.
        var level = mode switch
        {
            UninstallModeChoice.Normal => ScanLevel.Advanced,
            UninstallModeChoice.Super => ScanLevel.Expert,
            _ => ScanLevel.Safe
        };
        StatusText.Text = "Đang quét phần dư của " + app.DisplayName + "…";
        var candidates = await _scan.ScanAsync(app, level);
        // Puts back the count line in place of the scanning message.
        UpdateStatus();
        if (candidates.Count == 0)
        {
            MessageBox.Show(this, "Không tìm thấy phần dư nào của " + app.DisplayName + ".", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var preview = new CleanupPreviewWindow(app, candidates, ModeLabels[mode]) { Owner = this };
        // Only an explicit true from the dialog continues; cancelling or closing it leaves
        // everything in place.
        if (preview.ShowDialog() != true)
        {
            return;
        }

        var result = await _cleanup.CleanupAsync(app, candidates);
        var summary = new StringBuilder()
            .AppendLine($"Đã xóa: {result.SuccessCount}    Thất bại: {result.FailureCount}");
        // Only the failed items get a line of their own; successes are just counted.
        foreach (var item in result.Items.Where(i => !i.Success))
        {
            summary.AppendLine($"• {item.Target}: {item.Message}");
        }
        summary.AppendLine()
            .AppendLine("Điểm khôi phục: " + result.RestorePointMessage)
            .AppendLine("Sao lưu Registry: " + result.BackupDirectory);
        MessageBox.Show(this, summary.ToString(), Title, MessageBoxButton.OK,
            result.FailureCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
