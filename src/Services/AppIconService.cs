using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using SELVEZO.CleanUninstaller.Models;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// Loads the real icons Windows shows for apps: the shell icon of a desktop app's DisplayIcon and
/// the logo in a Store package's manifest. Any failure leaves the letter avatar.
/// </summary>
public sealed class AppIconService
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr[] largeIcons, IntPtr[]? smallIcons, uint count);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Called on the UI thread: each icon loads on the thread pool and is set back here.
    /// </summary>
    public async Task LoadAsync(IEnumerable<InstalledApp> apps)
    {
        foreach (var app in apps)
        {
            var icon = await Task.Run(() => Load(app));
            if (icon is not null)
            {
                app.IconSource = icon;
            }
        }
    }

    private static ImageSource? Load(InstalledApp app)
    {
        try
        {
            return app.Kind == InstalledAppKind.Store ? FromManifestLogo(app.InstallLocation) : FromDisplayIcon(app.DisplayIconPath);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// DisplayIcon is a file with an optional ",index", possibly quoted or holding variables.
    /// </summary>
    private static ImageSource? FromDisplayIcon(string displayIcon)
    {
        var file = Environment.ExpandEnvironmentVariables(displayIcon.Trim());
        var index = 0;
        var comma = file.LastIndexOf(',');
        if (comma > 0 && int.TryParse(file[(comma + 1)..], out var parsed))
        {
            index = parsed;
            file = file[..comma];
        }
        file = file.Trim().Trim('"');
        var icons = new IntPtr[1];
        if (!File.Exists(file) || ExtractIconEx(file, index, icons, null, 1) == 0 || icons[0] == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // Frozen so the image can cross from the thread pool to the UI thread.
            var image = Imaging.CreateBitmapSourceFromHIcon(icons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally
        {
            DestroyIcon(icons[0]);
        }
    }

    private static ImageSource? FromManifestLogo(string installLocation)
    {
        var manifest = XDocument.Load(Path.Combine(installLocation, "AppxManifest.xml"));
        var logo = manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == "Properties")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value.Trim();
        if (string.IsNullOrWhiteSpace(logo))
        {
            return null;
        }

        // Packages often ship only the scale-qualified file, "StoreLogo.scale-100.png" for "StoreLogo.png".
        var file = Path.Combine(installLocation, logo);
        if (!File.Exists(file))
        {
            file = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file) + ".scale-100" + Path.GetExtension(file));
        }
        if (!File.Exists(file))
        {
            return null;
        }

        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(file);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
