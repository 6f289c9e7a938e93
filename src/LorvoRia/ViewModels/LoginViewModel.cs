using System;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;

namespace LorvoRia.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly LauncherCore _core;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private IBrush _statusBrush = Brushes.Gray;

    [ObservableProperty]
    private string _versionInfo = string.Empty;

    public event Action? OnLoginSuccess;
    public event Action? OnRegisterRequest;
    public event Action? OnRequestExit;
    public event Action? OnRequestMinimize;

    public LoginViewModel(LauncherCore core)
    {
        _core = core;
        RefreshVersionLabel();
    }

    public void UpdateStatus(string text, IBrush brush)
    {
        StatusText = text;
        StatusBrush = brush;
    }

    public void RefreshVersionLabel()
    {
        var s = SettingsManager.Current;
        VersionInfo = $"Launcher v{s.LauncherVersion} • Modpack v{s.ModpackVersion}";
    }

    public void RaiseLoginSuccess() => OnLoginSuccess?.Invoke();

    /// <summary>
    /// Empty fields are refused before anything is sent to the server.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            UpdateStatus("Bitte Benutzername und Passwort eingeben.", Brushes.Red);
            return;
        }

        UpdateStatus("Anmeldung läuft...", Brushes.Gray);
        var (success, error) = await _core.Auth.LoginAsync(Username.Trim(), Password, RememberMe);
        if (!success)
        {
            UpdateStatus(error ?? "Anmeldung fehlgeschlagen.", Brushes.Red);
            return;
        }

        RaiseLoginSuccess();
    }

    [RelayCommand]
    private void Register() => OnRegisterRequest?.Invoke();
}
