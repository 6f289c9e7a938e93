namespace QuameTro.Launcher.Core.Settings;

public class UserSettings
{
    public string Username { get; set; } = string.Empty;

    public string Uuid { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}

public class LauncherSettings
{
    public string ApiBaseUrl { get; set; } = "https://api.game-hub.example/";

    public string DownloadBaseUrl { get; set; } = "https://dl.game-hub.example/";

    // Optional: direct manifest URL (absolute). If empty, falls back to ApiBaseUrl + "manifest.json".
    public string ManifestUrl { get; set; } = "https://api.game-hub.example/manifest.json";

    /// <summary>
    /// Read by ModSyncService and UpdateService. ModpackVersion is overwritten after each sync
    /// whose manifest reports a different version.
    /// </summary>
    public string LauncherVersion { get; set; } = "1.1.1";
    public string ModpackVersion { get; set; } = "1.0.0";

    public int RamInGb { get; set; } = 4;

    public string Theme { get; set; } = "light";

    public bool AutoUpdate { get; set; } = true;
    public bool DiscordRichPresenceEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to a folder under the user's roaming application data.
    /// </summary>
    public string GameDirectory { get; set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuameTro", ".gamedata");

    public string MinecraftServerIp { get; set; } = "203.0.113.10";
    public int MinecraftServerPort { get; set; } = 25565;
    public string? ChangelogUrl { get; set; }

    // Legacy auth persisted in settings.json (kept for backward compatibility).
    // Token and user credentials are stored encrypted using DataProtection when possible.
    public string? AuthToken { get; set; }
    public UserSettings? User { get; set; }

    public bool RememberMe { get; set; }
    /// <summary>
    /// Set only when a sync changes the stored modpack version.
    /// </summary>
    public DateTime? LastModpackSync { get; set; }

    // Launcher launch behavior: if enabled, the launcher skips extra UI and
    // starts the game directly once syncing/start prerequisites are satisfied.
    public bool QuickStartEnabled { get; set; } = false;

    /// <summary>
    /// Replaces empty or local URLs with the production endpoints and
    /// ensures the base URLs end with a trailing slash.
    /// </summary>
    public void NormalizeUrls()
    {
        if (string.IsNullOrWhiteSpace(ApiBaseUrl) ||
            ApiBaseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
            ApiBaseUrl.StartsWith("http://127.", StringComparison.OrdinalIgnoreCase) ||
            ApiBaseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
        {
            ApiBaseUrl = "https://api.game-hub.example/";
        }

        if (string.IsNullOrWhiteSpace(DownloadBaseUrl) ||
            DownloadBaseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ||
            DownloadBaseUrl.StartsWith("http://127.", StringComparison.OrdinalIgnoreCase) ||
            DownloadBaseUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase))
        {
            DownloadBaseUrl = "https://dl.game-hub.example/";
        }

        // The trailing slash lets callers append relative paths, e.g. ApiBaseUrl +
        // "manifest.json".
        if (!ApiBaseUrl.EndsWith("/"))
            ApiBaseUrl += "/";
        if (!DownloadBaseUrl.EndsWith("/"))
            DownloadBaseUrl += "/";

        // Fall back to the API base URL when no manifest URL is configured.
        if (string.IsNullOrWhiteSpace(ManifestUrl))
            ManifestUrl = ApiBaseUrl + "manifest.json";
    }
}
