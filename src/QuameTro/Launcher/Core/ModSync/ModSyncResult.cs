/*
 * Three lists that ModSyncService fills with the entries a sync downloaded, updated or deleted.
 */
namespace QuameTro.Launcher.Core.ModSync;

public class ModSyncResult
{
    public List<string> DownloadedMods { get; } = new();
    public List<string> UpdatedMods { get; } = new();
    public List<string> RemovedMods { get; } = new();
}
