/*
 * Groups string lists of sync outcomes by category; each starts empty and callers add to them.
 */
using System.Collections.Generic;

namespace QuameTro.Launcher.Core.Services;

public class FileSyncResult
{
    public List<string> Downloaded { get; } = new();
    public List<string> Updated { get; } = new();
    public List<string> Deleted { get; } = new();
    public List<string> Skipped { get; } = new();
}
