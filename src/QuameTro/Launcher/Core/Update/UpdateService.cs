using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuameTro.Launcher.Core.Api;
using QuameTro.Launcher.Core.Models;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Update;

/// <summary>
/// Compares local launcher and modpack versions against the version API and copies server-supplied
/// URLs into settings.
/// </summary>
public class UpdateService
{
    private readonly VersionApiClient _api = new();

    /// <summary>
    /// Last successfully parsed update response, provided by the remote API.
    /// </summary>
    public VersionInfoData? LastVersionInfo { get; private set; }

    /// <summary>
    /// Prüft, ob Launcher oder Modpack aktualisiert werden sollten.
    /// Wirft bei fehlender Erreichbarkeit eine Exception, so dass der Aufrufer
    /// eine "Server nicht erreichbar"-Meldung anzeigen und den Start blockieren kann.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync()
   	{
        var s = SettingsManager.Current;
        // Basic normalization: ensure trailing slashes.
        s.NormalizeUrls();

        // Ensure we report the actual runtime/assembly version (e.g. "2.0.1"),
        // not a potentially stale value from settings.json.
        var localLauncher =
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? s.LauncherVersion
            ?? "0.0.0";

        // The reported local launcher version can optionally be overridden via env var.
        // This lets you test the version comparison logic without changing AssemblyInfo.
        var localLauncherForLog = NormalizeToThreePartVersion(localLauncher);
        // The override also replaces the version sent to the API and used in comparisons, not just
        // the logged one.
        var versionOverride = Environment.GetEnvironmentVariable("OBL_LAUNCHER_VERSION_OVERRIDE");
        if (!string.IsNullOrWhiteSpace(versionOverride))
        {
            localLauncher = versionOverride.Trim();
            localLauncherForLog = NormalizeToThreePartVersion(localLauncher);
            Logger.Log(
                $"Launcher version override active: {localLauncherForLog}");
        }

        // The ?? only covers null. An empty ModpackVersion fails to parse in IsNewer, so no
        // modpack update is reported.
        var localModpack = s.ModpackVersion ?? "0.0.0";

        Logger.Log(
            $"Starte Version-Check (Launcher={localLauncherForLog}, Modpack={localModpack})...");

        ApiResult<VersionInfoData> response;
        try
        {
            response = await _api.GetVersionInfoAsync(localLauncher, localModpack);
        }
        catch (Exception ex)
        {
            Logger.Log(
                $"Version-Check Fehler (HTTP/API): {ex.Message}");
            throw new Exception("Die Version-API ist derzeit nicht erreichbar.", ex);
        }

        // A reply without success or data also throws, so callers block startup just as when the
        // API is unreachable.
        if (response?.Success != true || response.Data == null)
        {
            throw new Exception(response?.Message ?? "Version-API meldet einen Fehler oder liefert keine Daten.");
        }

        var data = response.Data;
        LastVersionInfo = data;

        // Required only when the server version is also newer. A required flag with equal versions
        // is ignored.
        var result = new UpdateCheckResult
        {
            LauncherUpdateAvailable = IsNewer(data.LauncherVersion, localLauncher),
            ModpackUpdateAvailable = IsNewer(data.ModpackVersion, localModpack),
            LauncherUpdateRequired = data.Required && IsNewer(data.LauncherVersion, localLauncher),
            ChangelogUrl = data.ChangelogUrl
        };

        Logger.Log(
            $"Version-Check Ergebnis: " +
            $"Launcher {localLauncherForLog} -> {data.LauncherVersion} (avail={result.LauncherUpdateAvailable}, required={result.LauncherUpdateRequired}), " +
            $"Modpack {localModpack} -> {data.ModpackVersion} (avail={result.ModpackUpdateAvailable}), " +
            $"DownloadBase={data.DownloadBaseUrl}, Manifest={data.ManifestUrl}");

        // Apply remote URLs only when provided, so the client can switch endpoints without a launcher update.
        if (!string.IsNullOrWhiteSpace(data.DownloadBaseUrl))
            s.DownloadBaseUrl = data.DownloadBaseUrl!;
        if (!string.IsNullOrWhiteSpace(data.ManifestUrl))
            s.ManifestUrl = data.ManifestUrl!;
        if (!string.IsNullOrWhiteSpace(data.ChangelogUrl))
            s.ChangelogUrl = data.ChangelogUrl!;

        // Normalizes again so server-supplied base URLs get a trailing slash before saving.
        s.NormalizeUrls();

        // Save also raises SettingsChanged.
        SettingsManager.Save();

        return result;
    }

    public async Task<bool> NeedsUpdateAsync()
    {
        var result = await CheckAsync();
        return result.LauncherUpdateAvailable || result.ModpackUpdateAvailable;
    }

    private static bool IsNewer(string serverVersion, string localVersion)
    {
        if (!Version.TryParse(serverVersion, out var serverV))
            return false;

        if (!Version.TryParse(localVersion, out var localV))
            return false;

        return serverV > localV;
    }

    private static string NormalizeToThreePartVersion(string version)
    {
        // Display-only normalization.
        // Version.ToString() may omit the Build (3rd) element if it's undefined (e.g. "1.1" instead of "1.1.0").
        if (!Version.TryParse(version, out var parsed))
            return version;

        var build = parsed.Build < 0 ? 0 : parsed.Build;
        return $"{parsed.Major}.{parsed.Minor}.{build}";
    }
}
