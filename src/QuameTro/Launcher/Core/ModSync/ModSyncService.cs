/*
 * Runs one modpack sync. It refreshes its config from the shared settings and loads the manifest
 * over HTTP. It then hands the manifest to a FileSyncService bound to the current game directory,
 * stores a changed modpack version in settings, and copies the sync lists into a ModSyncResult.
 * The HttpClient created in the constructor serves both manifest loading and downloads for the
 * service's lifetime.
 */
using System.Net.Http;

using QuameTro.Launcher.Core.Services;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;


namespace QuameTro.Launcher.Core.ModSync;

public class ModSyncService
{
    private readonly LauncherConfig _config;
    private readonly ManifestLoader _manifestLoader;
    private readonly DownloadService _downloadService;
    private readonly HashService _hashService;

    public ModSyncService()
    {
        var settings = SettingsManager.Current;
        settings.NormalizeUrls();

        // An empty manifest URL in settings falls back to the default of a fresh LauncherConfig.
        // SyncAsync reassigns each of these fields before it uses the config.
        _config = new LauncherConfig
        {
            ApiBaseUrl = settings.ApiBaseUrl,
            DownloadBaseUrl = settings.DownloadBaseUrl,
            ManifestUrl = string.IsNullOrWhiteSpace(settings.ManifestUrl)
                ? new LauncherConfig().ManifestUrl
                : settings.ManifestUrl,
            LocalLauncherVersion = settings.LauncherVersion,
            LocalModpackVersion = settings.ModpackVersion
        };

        var paths = new LauncherPaths(settings.GameDirectory);

        // DownloadService and ManifestLoader share this one client.
        var http = new HttpClient();
        _downloadService = new DownloadService(http);
        _hashService = new HashService();
        _manifestLoader = new ManifestLoader(http);
    }

    public async Task<ModSyncResult> SyncAsync(
        IProgress<(string file, double progress)>? progress = null,
        CancellationToken cancellationToken = default,
        FileSyncMode mode = FileSyncMode.Repair)
    {
        Logger.Log("ModSync: Lade Manifest...");
        // Settings are read again on each call, so URLs saved after construction, for example by
        // the update check, apply to this sync.
        var settings = SettingsManager.Current;
        settings.NormalizeUrls();
        _config.ApiBaseUrl = settings.ApiBaseUrl;
        _config.DownloadBaseUrl = settings.DownloadBaseUrl;
        _config.ManifestUrl = string.IsNullOrWhiteSpace(settings.ManifestUrl)
            ? new LauncherConfig().ManifestUrl
            : settings.ManifestUrl;
        _config.LocalLauncherVersion = settings.LauncherVersion;
        _config.LocalModpackVersion = settings.ModpackVersion;
        if (string.IsNullOrWhiteSpace(_config.ManifestUrl))
            throw new InvalidOperationException("Manifest-URL ist nicht konfiguriert.");
        var manifest = await _manifestLoader.LoadAsync(_config.ManifestUrl, cancellationToken);

        Logger.Log("ModSync: Starte Dateisynchronisation...");
        // A new FileSyncService is built per call from the game directory as it is now.
        // LauncherPaths throws ArgumentException if that directory is blank.
        var fileSyncService = new FileSyncService(
            new LauncherPaths(SettingsManager.Current.GameDirectory),
            _config,
            _downloadService,
            _hashService);

        var syncResult = await fileSyncService.SyncAsync(manifest, progress, cancellationToken, mode);

        // Persist the installed modpack version determined by the manifest.
        if (!string.IsNullOrWhiteSpace(manifest.ModpackVersion))
        {
            var currentSettings = SettingsManager.Current;
            // The comparison ignores case, so "1.2.0-RC" against a stored "1.2.0-rc" counts as
            // unchanged. Nothing is saved then, and SettingsChanged is not raised.
            if (!string.Equals(currentSettings.ModpackVersion, manifest.ModpackVersion, StringComparison.OrdinalIgnoreCase))
            {
                currentSettings.ModpackVersion = manifest.ModpackVersion!;
                currentSettings.LastModpackSync = DateTime.Now;
                // Save encrypts the sensitive fields on a copy and then raises SettingsChanged.
                SettingsManager.SaveAndNotify();
            }
        }

        var result = new ModSyncResult();
        result.DownloadedMods.AddRange(syncResult.Downloaded);
        result.UpdatedMods.AddRange(syncResult.Updated);
        result.RemovedMods.AddRange(syncResult.Deleted);

        Logger.Log($"ModSync abgeschlossen: {result.DownloadedMods.Count} neu, {result.UpdatedMods.Count} aktualisiert, {result.RemovedMods.Count} entfernt.");
        return result;
    }
}
