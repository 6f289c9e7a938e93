using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using LorvoRia.ViewModels;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Discord;
using QuameTro.Launcher.Core.Models;
using QuameTro.Launcher.Core.Settings;

namespace LorvoRia.Views;

public partial class MainWindow : Window
{
    private readonly LauncherCore _core;
    private readonly MainWindowViewModel _vm;
    /// <summary>
    /// Set before every logout-driven Close, so OnClosed skips OnRequestExit and only a non-logout
    /// close counts as an exit.
    /// </summary>
    private bool _closingForLogout;

    // 💡 Static Rpc tunnel
    public static DiscordRpcService Rpc => LoginView.Rpc;
    public event Action? OnLogout;
    public event Action? OnRequestExit;

    // 💡  Constructor with new Core
    public MainWindow()
    {
        InitializeComponent();
        _core = new LauncherCore();
        _vm = new MainWindowViewModel(_core);
        DataContext = _vm;

        // Returns before wiring any handler. The caller cannot have subscribed to OnLogout or
        // OnRequestExit yet, so the Close in RedirectToLogin raises neither.
        if (!_core.Auth.IsLoggedIn)
        {
            RedirectToLogin();
            return;
        }
        _vm.OnLogoutRequest += () => { _closingForLogout = true; OnLogout?.Invoke(); Close(); };
        // OnClosed raises OnRequestExit, so the exit runs once.
        _vm.OnRequestExit += () => {
            Rpc.Dispose();
            Close();
        };
        _vm.OnRequestMinimize += () => WindowState = WindowState.Minimized;
        ApplyDiscordRpcSetting();
        // 💡 Setting-Live-Update
        SettingsManager.SettingsChanged += OnSettingsChanged;
        _core.ForcedLogout += Core_ForcedLogout;
    }

    // 💡  Constructor with an existing Core 
    public MainWindow(LauncherCore core)
    {
        InitializeComponent();
        _core = core;
        _vm = new MainWindowViewModel(core);
        DataContext = _vm;

        if (!_core.Auth.IsLoggedIn)
        {
            RedirectToLogin();
            return;
        }
        _vm.OnLogoutRequest += () => { _closingForLogout = true; OnLogout?.Invoke(); Close(); };
        // OnClosed raises OnRequestExit, so the exit runs once.
        _vm.OnRequestExit += () => {
            Rpc.Dispose();
            Close();
        };
        _vm.OnRequestMinimize += () => WindowState = WindowState.Minimized;
        ApplyDiscordRpcSetting();
        // 💡 Setting-Live-Update
        SettingsManager.SettingsChanged += OnSettingsChanged;
        _core.ForcedLogout += Core_ForcedLogout;
    }
    private void Core_ForcedLogout()
    {
        // ForcedLogout may be raised off the UI thread; Post moves setting the flag, the event and
        // Close onto it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _closingForLogout = true;
            OnLogout?.Invoke();
            Close();
        });
    }
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        SettingsManager.SettingsChanged -= OnSettingsChanged;
        _core.ForcedLogout -= Core_ForcedLogout;
        // 💡 Kill RPC on window close, except on logout, where the login window shows it again
        if (!_closingForLogout) Rpc.Dispose();

        // 💡 Single exit handler for all close scenarios via OnClosed
        if (!_closingForLogout)
        {
            // Handler exceptions are swallowed so they cannot escape window closing.
            try { OnRequestExit?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Posted so that starting and stopping RPC always runs on the UI thread.
    /// </summary>
    private void OnSettingsChanged() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(ApplyDiscordRpcSetting);

    private void ApplyDiscordRpcSetting()
    {
        // Rpc is the instance LoginView holds, so disabling here disposes it for both windows.
        if (!SettingsManager.Current.DiscordRichPresenceEnabled)
        {
            Rpc.Dispose();
            return;
        }
        // Starts only when not running, so repeated settings changes never start it twice.
        if (!Rpc.IsRunning) Rpc.Start();
        // 💡 Always show launcher idle presence if Rpc is enabled
        Rpc.SetLauncherIdle();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void RedirectToLogin()
    {
        // 💡 Show login and close MainWindow
        try { new LoginWindow().Show(); } catch { }
        Close();
    }
}
