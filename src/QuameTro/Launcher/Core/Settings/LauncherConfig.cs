namespace QuameTro.Launcher.Core.Settings;

/// <summary>
/// These defaults lack the trailing slash that LauncherSettings.NormalizeUrls adds. ModSyncService
/// uses only the ManifestUrl default, as a fallback.
/// </summary>
public class LauncherConfig
{
    public string ApiBaseUrl { get; set; } = "https://api.game-hub.example";

    // Relative endpoint path on the API host
    public string VersionCheckEndpoint { get; set; } = "/versioncheck.php";

    public string DownloadBaseUrl { get; set; } = "https://dl.game-hub.example";

    // Explicit manifest URL (absolute).
    public string ManifestUrl { get; set; } = "https://api.game-hub.example/manifest.json";

    // Local default values (fallback if no active settings entries exist)
    public string LocalLauncherVersion { get; set; } = "1.0.4";
    public string LocalModpackVersion { get; set; } = "1.0.0";
}
