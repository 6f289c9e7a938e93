namespace QuameTro.Launcher.Core.ModSync;

/// <summary>
/// UI-neutral progress payload for the single application-wide modpack operation.
/// The UI reads this state to show progress, while ModSync reports the existing
/// tuple-based progress internally.
/// </summary>
public sealed class ModpackOperationProgress
{
    /// <summary>
    /// The value is stored as given; no range is enforced here.
    /// </summary>
    public string File { get; }
    public double Progress { get; }

    public ModpackOperationProgress(string file, double progress)
    {
        File = file;
        Progress = progress;
    }
}

/// <summary>
/// Immutable snapshot of the single modpack operation, so each change of state or progress needs a
/// new instance.
/// </summary>
public sealed class ModpackOperationState
{
    public bool IsRunning { get; }
    public string? StatusText { get; }
    public ModpackOperationProgress? Progress { get; }

    public ModpackOperationState(bool isRunning, string? statusText = null, ModpackOperationProgress? progress = null)
    {
        IsRunning = isRunning;
        StatusText = statusText;
        Progress = progress;
    }
}
