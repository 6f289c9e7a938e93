using System.Diagnostics;
using Avalonia.Controls;
using LorvoRia.ViewModels;
using LorvoRia.Views;
using LorvoRia.Views.Pages;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.ModSync;
using QuameTro.Launcher.Core.Services;
using QuameTro.Launcher.Core.Settings;
using static LorvoRia.Tests.TestEnvironment;

namespace LorvoRia.Tests;

/// <summary>
/// The modpack operation in its three modes with its page, and the game start through the core,
/// the Play page and quick start, against the stand-ins.
/// </summary>
public class ModpackAndPlayTests
{
    /// <summary>
    /// Maps a manifest path below the current game directory. The end of the first test shows that
    /// this throws IOException for a path that leaves that directory.
    /// </summary>
    private static string Local(string path) => new LauncherPaths(SettingsManager.Current.GameDirectory).GetLocalPathForManifestEntry(path);

    private static string Served(string path) => Path.Combine(ModpackDir, path);

    /// <summary>
    /// Runs the install script under bash with the game directory as its argument. It blocks until
    /// the script ends and expects exit code 0.
    /// </summary>
    private static void InstallGame(string gameDirectory)
    {
        using var install = Process.Start("bash", new[] { Path.Combine(RepoRoot, "stubs", "minecraft", "install.sh"), gameDirectory })!;
        install.WaitForExit();
        Assert.Equal(0, install.ExitCode);
    }

    private static string GameLog(string gameDirectory) => Path.Combine(gameDirectory, "logs", "latest.log");

    [Fact]
    public async Task Sync_ModesDownloadRemoveAndRepair_AsOneOperationAtATime()
    {
        ResetSettings();
        var core = new LauncherCore();
        var states = new List<ModpackOperationState>();
        // Records every state the core reports, including the progress states during downloads.
        core.ModpackOperationChanged += states.Add;

        // CheckOnly reports and downloads nothing.
        var check = await core.SyncModpackAsync(FileSyncMode.CheckOnly);
        Assert.Empty(check.DownloadedMods);
        Assert.False(File.Exists(Local("mods/quametro-core-1.0.1.jar")));

        // Four files arrive, and the minimap jar stays absent; the page test lists it as
        // "Optional". The stored modpack version moves to the served 1.0.1. A running state named
        // the core jar, and the last state reports the operation as finished.
        var first = await core.SyncModpackAsync(FileSyncMode.DownloadNewOnly);
        Assert.Equal(4, first.DownloadedMods.Count);
        Assert.Equal(File.ReadAllBytes(Served("mods/quametro-core-1.0.1.jar")), File.ReadAllBytes(Local("mods/quametro-core-1.0.1.jar")));
        Assert.False(File.Exists(Local("mods/quametro-minimap-1.0.1.jar")));
        Assert.Equal("1.0.1", SettingsManager.Current.ModpackVersion);
        Assert.Contains(states, s => s.IsRunning && s.Progress?.File == "mods/quametro-core-1.0.1.jar");
        Assert.False(states[^1].IsRunning);

        // DownloadNewOnly leaves the damaged config alone but removes the jar that is not in the
        // manifest.
        File.AppendAllText(Local("config/quametro-core.cfg"), "kaputt");
        File.WriteAllText(Local("mods/fremd.jar"), "fremd");
        var newOnly = await core.SyncModpackAsync(FileSyncMode.DownloadNewOnly);
        Assert.Empty(newOnly.UpdatedMods);
        Assert.Equal(new[] { "mods/fremd.jar" }, newOnly.RemovedMods);

        // Not awaited, so a second sync started while the first runs throws
        // InvalidOperationException. The Repair then restores the damaged config.
        var running = core.SyncModpackAsync(FileSyncMode.Repair);
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.SyncModpackAsync(FileSyncMode.Repair));
        var repair = await running;
        Assert.Equal(new[] { "config/quametro-core.cfg" }, repair.UpdatedMods);
        Assert.Equal(File.ReadAllBytes(Served("config/quametro-core.cfg")), File.ReadAllBytes(Local("config/quametro-core.cfg")));

        // A manifest entry never points outside the game directory.
        Assert.Throws<IOException>(() => Local(Path.Combine(Path.GetTempPath(), "fremd.jar")));
        // Both an absolute path outside the game directory and a path that climbs out with ".."
        // are refused.
        Assert.Throws<IOException>(() => Local("mods/../../fremd.jar"));
    }

    [AvaloniaFact]
    public async Task ModpackPage_ListsEachFileStatus_AndRunsTheChosenMode()
    {
        ResetSettings();
        var core = new LauncherCore();
        // Repair gives a full install. Deleting one jar and damaging one config then produce the
        // "Fehlt" and "Beschädigt" rows.
        await core.SyncModpackAsync(FileSyncMode.Repair);
        File.Delete(Local("mods/quametro-worlds-1.0.1.jar"));
        File.AppendAllText(Local("config/quametro-core.cfg"), "kaputt");

        var page = new ModpackPageView(core);
        var list = page.FindControl<ItemsControl>("lstFiles")!;
        // The page fills its list asynchronously.
        await Until(() => list.ItemsSource != null);
        var rows = ((IEnumerable<ModFileStatusItem>)list.ItemsSource!).ToDictionary(r => r.Path, r => (r.StatusText, r.CanDownload));
        Assert.Equal(("Beschädigt", true), rows["config/quametro-core.cfg"]);
        Assert.Equal(("OK", false), rows["config/quametro-worlds.cfg"]);
        Assert.Equal(("Fehlt", true), rows["mods/quametro-worlds-1.0.1.jar"]);
        Assert.Equal(("Optional", false), rows["mods/quametro-minimap-1.0.1.jar"]);

        await page.RunSyncAsync(FileSyncMode.Repair);
        // Repair restores the deleted jar (1 new) and the config (1 updated), after which no row
        // offers a download.
        Assert.Equal("Fertig: 1 neu, 1 aktualisiert, 0 entfernt.", page.FindControl<TextBlock>("txtResult")!.Text);
        Assert.All((IEnumerable<ModFileStatusItem>)list.ItemsSource!, r => Assert.False(r.CanDownload));
    }

    [Fact]
    public async Task Launch_SyncsFirst_StartsTheGameForTheUser_AndCloseEndsIt()
    {
        var s = ResetSettings();
        InstallGame(s.GameDirectory);
        var core = await MainWindowTests.SignedInCoreAsync();
        // Uses its own presence client rather than MainWindow.Rpc and disposes it at the end.
        var rpc = new QuameTro.Launcher.Core.Discord.DiscordRpcService();
        rpc.Start();

        await core.LaunchGameAsync(rpc);
        Assert.True(core.IsGameRunning);
        Assert.True(File.Exists(Local("mods/quametro-core-1.0.1.jar")));
        await Until(() => File.Exists(GameLog(s.GameDirectory)));
        Assert.Contains($"username={s.User!.Username} uuid={s.User.Uuid} server=127.0.0.1 port={Minecraft.Port} maxMemoryMb=2048", File.ReadAllText(GameLog(s.GameDirectory)));
        await Until(() => Discord.Presences.LastOrDefault()?.Details == "Spielt QuameTro");
        // A second launch while the game runs throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => core.LaunchGameAsync(rpc));

        await core.CloseGameIfRunningAsync();
        Assert.False(core.IsGameRunning);
        await Until(() => Discord.Presences.LastOrDefault()?.Details == "Launcher geöffnet");

        // A changed game directory takes effect at the next start.
        s.GameDirectory += "-neu";
        InstallGame(s.GameDirectory);
        // Launches without a presence client this time, only to show that the game starts in the
        // new directory.
        await core.LaunchGameAsync();
        await Until(() => File.Exists(GameLog(s.GameDirectory)));
        await core.CloseGameIfRunningAsync();
        rpc.Dispose();
    }

    [AvaloniaFact]
    public async Task PlayPage_ShowsWhyTheGameCannotStart()
    {
        var s = ResetSettings();
        var core = await MainWindowTests.SignedInCoreAsync();
        await core.SyncModpackAsync(FileSyncMode.Repair);
        // Nothing listens on the chosen port, so the server check before the start fails.
        using (var gone = StandIns.MinecraftServerStandIn.Start(0, "weg", 1))
            s.MinecraftServerPort = gone.Port;

        var page = new PlayPageView(core);
        // StartGame does not return a task, so the test waits for the error text.
        page.StartGame();
        var error = page.FindControl<TextBlock>("txtError")!;
        await Until(() => !string.IsNullOrEmpty(error.Text));
        Assert.Equal("Der Minecraft-Server ist aktuell nicht erreichbar.", error.Text);
        Assert.False(core.IsGameRunning);
        // The Play button is enabled again after the failed start.
        Assert.True(page.FindControl<Button>("btnPlay")!.IsEnabled);
    }

    [AvaloniaFact]
    public async Task QuickStart_StartsTheGameFromTheMainWindow_LogoutEndsIt()
    {
        var s = ResetSettings();
        InstallGame(s.GameDirectory);
        // With quick start on, the main window opens on the Play page and starts the game by
        // itself.
        s.QuickStartEnabled = true;
        var core = await MainWindowTests.SignedInCoreAsync();

        var window = new MainWindow(core);
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        var disabled = false;
        // Notes whether IsUiEnabled was false at any property change while the launch was
        // prepared.
        vm.PropertyChanged += (_, _) => disabled |= !vm.IsUiEnabled;
        Assert.IsType<PlayPageView>(vm.CurrentView);
        // Allows 40 seconds, since the launch includes a full modpack sync.
        await Until(() => core.IsGameRunning, 40000);
        // The window is disabled while the launch is prepared, and enabled again after.
        Assert.True(disabled);
        Assert.True(vm.IsUiEnabled);

        vm.NavigateCommand.Execute("Account");
        var account = (AccountPageView)vm.CurrentView!;
        await Until(() => account.FindControl<TextBlock>("txtUsername")!.Text != null);
        // Logging out from the Account page must also end the running game.
        account.FindControl<Button>("btnLogout")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => !core.IsGameRunning);
    }
}
