/*
 * Plain record for one mod: name, version, file name, SHA-256 text and download URL, all
 * defaulting to empty strings.
 */
namespace QuameTro.Launcher.Core.Models;

public class ModFileInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}
