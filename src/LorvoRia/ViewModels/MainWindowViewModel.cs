using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorvoRia.Views.Pages;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;

namespace LorvoRia.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly LauncherCore _core;

    [ObservableProperty]
    private object? _currentView;

    [ObservableProperty]
    private bool _isDashboardActive;

    [ObservableProperty]
    private bool _isPlayActive;

    [ObservableProperty]
    private bool _isModpackActive;

    [ObservableProperty]
    private bool _isNewsActive;

    [ObservableProperty]
    private bool _isSettingsActive;

    [ObservableProperty]
    private bool _isAccountActive;

    [ObservableProperty]
    private string _versionText = string.Empty;

    [ObservableProperty]
    private bool _isUiEnabled = true;

    public event Action? OnLogoutRequest;
    public event Action? OnRequestExit;
    public event Action? OnRequestMinimize;

    public MainWindowViewModel(LauncherCore core)
    {
        _core = core;
        RefreshVersionText();
        SettingsManager.SettingsChanged += () => Dispatcher.UIThread.Post(RefreshVersionText);
        // The window is disabled while a launch is being prepared.
        _core.GameStateChanged += () => Dispatcher.UIThread.Post(() => IsUiEnabled = !_core.IsPreparingLaunch);

        if (SettingsManager.Current.QuickStartEnabled && _core.Auth.IsLoggedIn)
        {
            Navigate("Play");
            ((PlayPageView)CurrentView!).StartGame();
        }
        else
        {
            Navigate("Dashboard");
        }
    }

    [RelayCommand]
    private void Navigate(string page)
    {
        CurrentView = page switch
        {
            "Play" => new PlayPageView(_core),
            "Modpack" => new ModpackPageView(_core),
            "News" => new NewsPageView(_core),
            "Settings" => new SettingsPage(_core),
            "Account" => CreateAccountPage(),
            _ => new DashboardPageView(_core)
        };

        IsDashboardActive = CurrentView is DashboardPageView;
        IsPlayActive = page == "Play";
        IsModpackActive = page == "Modpack";
        IsNewsActive = page == "News";
        IsSettingsActive = page == "Settings";
        IsAccountActive = page == "Account";
    }

    private AccountPageView CreateAccountPage()
    {
        var page = new AccountPageView(_core);
        page.LogoutRequested += () => OnLogoutRequest?.Invoke();
        return page;
    }

    private void RefreshVersionText()
    {
        var s = SettingsManager.Current;
        VersionText = $"Launcher v{s.LauncherVersion}\nModpack v{s.ModpackVersion}";
    }
}
