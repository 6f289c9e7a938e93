/*
 * Holds one update check's outcome: launcher and modpack availability, the mandatory-update flag
 * and a changelog URL.
 */
namespace QuameTro.Launcher.Core.Update;

public class UpdateCheckResult
{
    public bool LauncherUpdateAvailable { get; set; }
    public bool LauncherUpdateRequired { get; set; }
    public bool ModpackUpdateAvailable { get; set; }
    public string? ChangelogUrl { get; set; }
}
