using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;

namespace LorvoRia.Views.Pages;

public partial class DashboardPageView : UserControl
{
    private readonly LauncherCore _core;

    public DashboardPageView()
    {
        InitializeComponent();
        _core = new LauncherCore();
    }

    public DashboardPageView(LauncherCore core)
    {
        InitializeComponent();
        _core = core;

        if (Design.IsDesignMode)
            return;

        this.FindControl<Button>("btnRefresh")!.Click += async (_, _) => await RefreshAsync();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Queries the configured server and shows the installed versions against the last version
    /// check. The presence shows the check while it runs, unless the game is running.
    /// </summary>
    public async Task RefreshAsync()
    {
        var s = SettingsManager.Current;
        SetText("txtWelcome", $"Willkommen zurück, {s.User?.Username}!");
        SetText("txtServerState", "Prüfe Server...", Brushes.Gray);

        var showPresence = !_core.IsGameRunning;
        if (showPresence)
            MainWindow.Rpc.SetCheckingServer();

        var status = await Task.Run(() => MinecraftStatus.Query(s.MinecraftServerIp, s.MinecraftServerPort));

        if (showPresence && !_core.IsGameRunning)
            MainWindow.Rpc.SetLauncherIdle();

        SetText("txtServerState", status.online ? "Online" : "Offline", status.online ? Brushes.Green : Brushes.Red);
        SetText("txtPing", status.online ? $"Ping: {status.latency} ms" : "Ping: -");
        SetText("txtPlayers", status.online ? $"Spieler: {status.players} / {status.max}" : "Spieler: -");
        SetText("txtMotd", status.online ? status.motd : "Der Server ist nicht erreichbar.");

        if (!_core.IsInitialized)
        {
            try
            {
                await _core.InitializeAsync();
            }
            catch (Exception ex)
            {
                Logger.Log("Dashboard Version-Check Fehler: " + ex.Message);
            }
        }

        var info = _core.Updates.LastVersionInfo;
        SetText("txtLauncherVersion", $"Launcher: {s.LauncherVersion} (aktuell: {info?.LauncherVersion ?? "unbekannt"})");
        SetText("txtModpackVersion", $"Modpack: {s.ModpackVersion} (aktuell: {info?.ModpackVersion ?? "unbekannt"})");
        SetText("txtModpackInstalled", new LauncherPaths(s.GameDirectory).IsModpackInstalled() ? "Modpack installiert" : "Modpack nicht installiert");
        SetText("txtLastSync", s.LastModpackSync is { } sync ? $"Letzte Synchronisation: {sync:dd.MM.yyyy HH:mm}" : "Letzte Synchronisation: noch nie");
    }

    private void SetText(string name, string text, IBrush? brush = null)
    {
        var block = this.FindControl<TextBlock>(name);
        if (block == null)
            return;
        block.Text = text;
        if (brush != null)
            block.Foreground = brush;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
