using Newtonsoft.Json;

namespace QuameTro.Launcher.Core.Models;

/// <summary>
/// Data of the versioncheck.php reply.
/// </summary>
public class VersionInfoData
{
    [JsonProperty("launcher_version")]
    public string LauncherVersion { get; set; } = "0.0.0";

    [JsonProperty("modpack_version")]
    public string ModpackVersion { get; set; } = "0.0.0";

    [JsonProperty("required")]
    public bool Required { get; set; }

    [JsonProperty("changelog_url")]
    public string? ChangelogUrl { get; set; }

    [JsonProperty("download_base_url")]
    public string? DownloadBaseUrl { get; set; }

    [JsonProperty("manifest_url")]
    public string? ManifestUrl { get; set; }

    [JsonProperty("launcher_feed_url")]
    public string? LauncherFeedUrl { get; set; }
}
