using System.Collections.Generic;

namespace QuameTro.Launcher.Core.Services
{
    /// <summary>
    /// Each list holds file entries grouped by the sync action taken; all lists start empty and are
    /// never null.
    /// </summary>
    public class FileSyncResult
    {
        public List<string> Downloaded { get; } = new List<string>();

        public List<string> Updated { get; } = new List<string>();

        public List<string> Deleted { get; } = new List<string>();

        public List<string> Skipped { get; } = new List<string>();
    }
}
