using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using QuameTro.Launcher.Core;

namespace LorvoRia.Views;

public partial class RegisterView : UserControl
{
    private readonly LauncherCore _core;

    public event Action? RegisterSuccess;
    public event Action? BackToLoginRequested;

    public RegisterView() : this(new LauncherCore())
    {
    }

    public RegisterView(LauncherCore core)
    {
        InitializeComponent();
        _core = core;

        this.FindControl<Button>("btnRegister")!.Click += async (_, _) => await RegisterAsync();
        this.FindControl<Button>("btnBack")!.Click += (_, _) => BackToLoginRequested?.Invoke();
    }

    /// <summary>
    /// Empty fields are refused before anything is sent to the server.
    /// </summary>
    private async System.Threading.Tasks.Task RegisterAsync()
    {
        var username = this.FindControl<TextBox>("txtUsername")!.Text?.Trim() ?? string.Empty;
        var email = this.FindControl<TextBox>("txtEmail")!.Text?.Trim() ?? string.Empty;
        var password = this.FindControl<TextBox>("txtPassword")!.Text ?? string.Empty;
        var remember = this.FindControl<CheckBox>("chkRememberMe")!.IsChecked == true;

        if (username.Length == 0 || email.Length == 0 || password.Length == 0)
        {
            SetStatus("Bitte Benutzername, E-Mail und Passwort eingeben.", Brushes.Red);
            return;
        }

        var button = this.FindControl<Button>("btnRegister")!;
        button.IsEnabled = false;
        SetStatus("Registrierung läuft...", Brushes.Gray);
        try
        {
            var (success, error) = await _core.Auth.RegisterAsync(username, email, password, remember);
            if (!success)
            {
                SetStatus(error ?? "Registrierung fehlgeschlagen.", Brushes.Red);
                return;
            }

            SetStatus(string.Empty, Brushes.Gray);
            RegisterSuccess?.Invoke();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void SetStatus(string text, IBrush brush)
    {
        var label = this.FindControl<TextBlock>("lblStatus")!;
        label.Text = text;
        label.Foreground = brush;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
