namespace QuameTro.Launcher.Core.Services;

/// <summary>
/// Members are ordered from least to most disk and network work; each mode includes the previous
/// one's checks.
/// </summary>
public enum FileSyncMode
{
    /// <summary>Only list files; don't touch the network or disk for repair.</summary>
    CheckOnly,
    /// <summary>Download only files that don't exist locally. Leave everything else alone.</summary>
    DownloadNewOnly,
    /// <summary>Download missing + corrupt files.</summary>
    Repair,
}
