using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Auth;
using QuameTro.Launcher.Core.Discord;
using QuameTro.Launcher.Core.Game;
using QuameTro.Launcher.Core.Models;
using QuameTro.Launcher.Core.ModSync;
using QuameTro.Launcher.Core.Services;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Update;
using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core;

/// <summary>
/// One core is shared by the login, registration and main windows and their pages. It holds the
/// session, the last version check, the single application-wide modpack operation and the game
/// process.
/// </summary>
public class LauncherCore
{
    private int _modpackOperationRunning;
    private Process? _gameProcess;

    public AuthService Auth { get; } = new();

    public UpdateService Updates { get; } = new();

    /// <summary>
    /// Result of the version check made by InitializeAsync; null until it succeeded.
    /// </summary>
    public UpdateCheckResult? LastUpdateCheck { get; private set; }

    public bool IsInitialized { get; private set; }

    public ModpackOperationState ModpackOperation { get; private set; } = new(false);

    /// <summary>
    /// True from the start of LaunchGameAsync until the game process runs or the launch failed.
    /// </summary>
    public bool IsPreparingLaunch { get; private set; }

    public bool IsGameRunning => _gameProcess is { HasExited: false };

    /// <summary>
    /// Raised when the core ends the session on its own; the main window then returns to login.
    /// </summary>
    public event Action? ForcedLogout;

    /// <summary>
    /// Raised on every change of the modpack operation, also from worker threads.
    /// </summary>
    public event Action<ModpackOperationState>? ModpackOperationChanged;

    /// <summary>
    /// Raised when a launch is being prepared, the game started or the game ended.
    /// </summary>
    public event Action? GameStateChanged;

    /// <summary>
    /// Runs the version check. Throws when the API cannot be reached.
    /// </summary>
    public async Task InitializeAsync()
    {
        LastUpdateCheck = await Updates.CheckAsync();
        IsInitialized = true;
    }

    /// <summary>
    /// Runs the modpack sync in the given mode. Only one modpack operation may run at a time; a
    /// second start throws.
    /// </summary>
    public async Task<ModSyncResult> SyncModpackAsync(FileSyncMode mode, CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _modpackOperationRunning, 1) == 1)
            throw new InvalidOperationException("Es läuft bereits ein Modpack-Vorgang.");

        var statusText = mode switch
        {
            FileSyncMode.CheckOnly => "Prüfe Modpack...",
            FileSyncMode.DownloadNewOnly => "Lade neue Dateien...",
            _ => "Repariere Modpack..."
        };

        try
        {
            SetModpackOperation(new ModpackOperationState(true, statusText));
            // Reports can arrive late (the file sync posts them), so none may follow the end.
            var progress = new OperationProgress(p =>
            {
                if (Volatile.Read(ref _modpackOperationRunning) == 1)
                    SetModpackOperation(new ModpackOperationState(true, statusText, new ModpackOperationProgress(p.file, p.progress)));
            });

            var result = await new ModSyncService().SyncAsync(progress, cancellationToken, mode);
            if (mode != FileSyncMode.CheckOnly && LastUpdateCheck != null)
                LastUpdateCheck.ModpackUpdateAvailable = false;
            return result;
        }
        finally
        {
            Interlocked.Exchange(ref _modpackOperationRunning, 0);
            SetModpackOperation(new ModpackOperationState(false));
        }
    }

    /// <summary>
    /// Loads the manifest that the modpack sync works from.
    /// </summary>
    public async Task<ManifestRoot> LoadManifestAsync()
    {
        var settings = SettingsManager.Current;
        settings.NormalizeUrls();
        using var http = new System.Net.Http.HttpClient();
        return await new ManifestLoader(http).LoadAsync(settings.ManifestUrl);
    }

    /// <summary>
    /// Syncs the modpack first when it is missing or outdated, then starts the game at the server.
    /// The presence follows the launch and returns to idle when the game ends.
    /// </summary>
    public async Task LaunchGameAsync(DiscordRpcService? rpc = null)
    {
        if (ModpackOperation.IsRunning)
            throw new InvalidOperationException("Bitte warte, bis der Modpack-Vorgang abgeschlossen ist.");
        if (IsGameRunning)
            throw new InvalidOperationException("Minecraft läuft bereits.");

        SetPreparingLaunch(true);
        try
        {
            var settings = SettingsManager.Current;
            if (!new LauncherPaths(settings.GameDirectory).IsModpackInstalled() || LastUpdateCheck?.ModpackUpdateAvailable == true)
            {
                Logger.Log("Modpack fehlt oder ist veraltet, synchronisiere vor dem Start...");
                await SyncModpackAsync(FileSyncMode.Repair);
            }

            rpc?.SetCheckingServer();
            Process process;
            try
            {
                // A new service per launch, so a changed game directory takes effect.
                process = await new GameService().LaunchGameAsync();
            }
            catch
            {
                rpc?.SetLauncherIdle();
                throw;
            }

            process.EnableRaisingEvents = true;
            process.Exited += (_, _) =>
            {
                Logger.Log("Minecraft wurde beendet.");
                rpc?.SetLauncherIdle();
                GameStateChanged?.Invoke();
            };
            _gameProcess = process;
            rpc?.SetPlaying($"{settings.MinecraftServerIp}:{settings.MinecraftServerPort}");
        }
        finally
        {
            SetPreparingLaunch(false);
        }
    }

    /// <summary>
    /// Ends the game started by this core, if it still runs. Safe to call more than once.
    /// </summary>
    public async Task CloseGameIfRunningAsync()
    {
        var process = _gameProcess;
        _gameProcess = null;
        try
        {
            if (process == null || process.HasExited)
                return;

            Logger.Log($"Beende Minecraft (PID={process.Id})...");
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            Logger.Log("Minecraft konnte nicht beendet werden: " + ex.Message);
        }
    }

    private void SetPreparingLaunch(bool value)
    {
        IsPreparingLaunch = value;
        GameStateChanged?.Invoke();
    }

    private void SetModpackOperation(ModpackOperationState state)
    {
        ModpackOperation = state;
        ModpackOperationChanged?.Invoke(state);
    }

    /// <summary>
    /// Reports on the calling thread; Progress&lt;T&gt; would post to a captured context.
    /// </summary>
    private sealed class OperationProgress : IProgress<(string file, double progress)>
    {
        private readonly Action<(string file, double progress)> _report;

        public OperationProgress(Action<(string file, double progress)> report) => _report = report;

        public void Report((string file, double progress) value) => _report(value);
    }
}
