/*
 * Newtonsoft.Json bindings for the server manifest: modpack version, minimum launcher version and
 * a file list. Missing version fields stay "0.0.0" and a missing list stays empty.
 */
using Newtonsoft.Json;

namespace QuameTro.Launcher.Core.Models;

public class ManifestFile
{
    /// <summary>
    /// Resolved to a disk location by LauncherPaths.GetLocalPathForManifestEntry.
    /// </summary>
    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty;

    [JsonProperty("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonProperty("size")]
    public long Size { get; set; }

    [JsonProperty("required")]
    public bool Required { get; set; }

    [JsonProperty("override")]
    public bool Override { get; set; }
}

public class ManifestRoot
{
    // Fields as provided by the server manifest
    [JsonProperty("generated")]
    public DateTime Generated { get; set; }

    [JsonProperty("modpack_version")]
    public string ModpackVersion { get; set; } = "0.0.0";

    [JsonProperty("minimum_launcher_version")]
    public string MinimumLauncherVersion { get; set; } = "0.0.0";

    [JsonProperty("files")]
    public List<ManifestFile> Files { get; set; } = new();
}
