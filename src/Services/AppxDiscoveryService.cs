/*
 * Lists the current user's Store/MSIX packages, excluding framework, resource and system-signed
 * ones, as InstalledApp records. GetUserAppsAsync runs a PowerShell query that returns JSON and
 * waits up to 45 seconds for it. It then skips Microsoft.Windows. and MicrosoftWindows. names.
 * Display and publisher names come first from each package's manifest via ReadManifestNames, then
 * from FriendlyName or the raw Publisher field. A failed launch, timeout, non-zero exit or empty
 * output yields an empty list.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using SELVEZO.CleanUninstaller.Models;

namespace SELVEZO.CleanUninstaller.Services;

/// <summary>
/// MSIX/Store apps are not exposed by Add/Remove Programs, so enumerate them separately.
/// </summary>
public sealed class AppxDiscoveryService
{
    public async Task<IReadOnlyList<InstalledApp>> GetUserAppsAsync()
    {
        // Filter here so we only read manifests for user apps.
        const string script =
            "[Console]::OutputEncoding = [Text.Encoding]::UTF8; " +
            "Get-AppxPackage | Where-Object { $_.IsFramework -eq $false -and $_.IsResourcePackage -eq $false -and $_.SignatureKind -ne 'System' } " +
            "| Select-Object Name,PackageFullName,InstallLocation,Publisher,Version | ConvertTo-Json -Compress";
        // Both streams are redirected and read concurrently below, so neither pipe can fill up and
        // stall the child while it is awaited.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(script);
        using var p = Process.Start(psi);
        if (p is null)
        {
            return Array.Empty<InstalledApp>();
        }
        var outputTask = p.StandardOutput.ReadToEndAsync();
        var errorTask = p.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        try
        {
            await p.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // On timeout the PowerShell process tree is killed and the scan returns nothing.
            // Exceptions from Kill, for example when the process has already exited, are ignored.
            try { p.Kill(entireProcessTree: true); } catch { }
            return Array.Empty<InstalledApp>();
        }
        var json = await outputTask;
        await errorTask;
        if (p.ExitCode != 0 || string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
        {
            return Array.Empty<InstalledApp>();
        }

        using var doc = JsonDocument.Parse(json);
        // ConvertTo-Json emits a bare object rather than an array when exactly one package
        // matches, so a non-array root is wrapped as a one-element list.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToArray()
            : [doc.RootElement];
        var result = new List<InstalledApp>();
        foreach (var e in items)
        {
            var name = Get(e, "Name");
            var full = Get(e, "PackageFullName");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(full) ||
                name.StartsWith("Microsoft.Windows.", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("MicrosoftWindows.", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var installDir = Get(e, "InstallLocation");
            var (displayName, publisherName) = ReadManifestNames(installDir);

            // Manifest names win. The package name is only prettified, and the PowerShell
            // Publisher field only used, when the manifest yields nothing.
            result.Add(new InstalledApp
            {
                Id = "appx:" + full,
                DisplayName = displayName ?? FriendlyName(name),
                Publisher = publisherName ?? Get(e, "Publisher"),
                Version = Get(e, "Version"),
                InstallLocation = installDir,
                PackageFullName = full,
                Kind = InstalledAppKind.Store,
                Source = "Microsoft Store"
            });
        }
        return result;
    }

    /// <summary>
    /// Reads the real display name and publisher display name from the package manifest,
    /// which is the same metadata Settings shows. Falls back to null (caller infers its own).
    /// </summary>
    public static (string? DisplayName, string? PublisherName) ReadManifestNames(string? installLocation)
    {
        try
        {
            // The empty-string substitute lets Path.Combine run before the whitespace check. Any
            // load or parse error also returns (null, null).
            var manifest = Path.Combine(installLocation ?? string.Empty, "AppxManifest.xml");
            if (string.IsNullOrWhiteSpace(installLocation) || !File.Exists(manifest))
            {
                return (null, null);
            }
            var doc = XDocument.Load(manifest);
            // Matching by local name makes the manifest's XML namespace irrelevant. The first
            // Properties element anywhere in the document is used.
            var props = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Properties");
            return (Prop(props, "DisplayName"), Prop(props, "PublisherDisplayName"));
        }
        catch
        {
            return (null, null);
        }
    }

    private static string? Prop(XElement? props, string local)
    {
        var value = props?.Elements().FirstOrDefault(e => e.Name.LocalName == local)?.Value.Trim();
        // Values starting with ms-resource: are resource references, not readable text. They count
        // as missing, which triggers the caller's fallback.
        return string.IsNullOrWhiteSpace(value) || value.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
            ? null
            : value;
    }

    /// <summary>
    /// Infers a readable product name from a package identity as a last-resort fallback:
    /// "MicrosoftCorporationII.People" becomes "People". Real display names still come from
    /// each package's manifest (DisplayName), so this only covers packages whose manifest
    /// has no resolvable display name (localized, unreadable, or deleted install locations).
    /// </summary>
    public static string FriendlyName(string packageName)
    {
        if (string.IsNullOrWhiteSpace(packageName))
        {
            return packageName;
        }

        // Only the segment after the last dot is kept. A tail under three characters returns the
        // whole input instead, so "Contoso.TV" stays "Contoso.TV".
        var tail = packageName.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? packageName;
        if (tail.Length < 3)
        {
            return packageName;
        }

        var spaced = new StringBuilder(tail.Length + 8);
        for (var i = 0; i < tail.Length; i++)
        {
            var c = tail[i];
            // A space is inserted only at a lower-to-upper boundary. "PhotoEditor" becomes "Photo
            // Editor", while "MSPaint" stays unchanged because runs of capitals are not split.
            if (i > 0 && char.IsUpper(c) && char.IsLower(tail[i - 1]))
            {
                spaced.Append(' ');
            }
            spaced.Append(c);
        }
        return spaced.ToString().Trim();
    }

    private static string Get(JsonElement e, string name)
    {
        // A missing property becomes an empty string rather than null, which callers test with
        // IsNullOrWhiteSpace.
        return e.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;
    }
}
