/*
 * Runs the sign-in flow in one window. A ContentControl named ContentHost switches between a login
 * view built in the constructor and a register view created on first request, and both share one
 * LauncherCore. Either success path ends in ShowMainWindow, which checks the core's auth state,
 * makes a MainWindow the desktop lifetime's main window and hides this one. Logout from that
 * window clears the credentials and shows this window again, while the exit and close paths start
 * a fire-and-forget attempt to close the game.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using LorvoRia.Views;
using QuameTro.Launcher.Core;


namespace LorvoRia.Views
{


    public partial class LoginWindow : Window
    {
        /// <summary>
        /// One core instance is handed to every view and to the main window, so the login state set
        /// through either view is what ShowMainWindow later checks.
        /// </summary>
        private readonly LauncherCore _core = new();

        private readonly LoginView _loginView;
        private RegisterView _registerView;

        private ContentControl _contentHost;

        public LoginWindow()
        {
            InitializeComponent();

            // WICHTIG: Im Designer NICHTS bauen, was Laufzeit-DLLs (Avalonia.WebView etc.) braucht
            if (Design.IsDesignMode)
                return;

            // In design mode the constructor returns before this point, so both views and
            // _contentHost stay null.
            _loginView = new LoginView(_core);
            _loginView.LoginSuccess += OnLoginSuccess;
            _loginView.RegisterRequested += OnRegisterRequested;
            _loginView.RequestExit += OnRequestExit;       // Schließen
            _loginView.MinimizeRequested += OnMinimizeRequested; // Minimieren    

            _contentHost = this.FindControl<ContentControl>("ContentHost");
            _contentHost.Content = _loginView;
        }

        private void OnMinimizeRequested()
        {
            this.WindowState = WindowState.Minimized;
        }

        // Launcher vollständig schließen, wenn der Login-Bereich geschlossen wird
        private void OnRequestExit()
        {
            _ = _core.CloseGameIfRunningAsync();
            this.Close();
        }

        // Wechsel auf die Registrierungsseite
        private void OnRegisterRequested()
        {
            if (_contentHost == null)
                return;

            // The register view is built once and then reused, so its handlers are attached only
            // once and its state survives switches back to login.
            if (_registerView == null)
            {
                _registerView = new RegisterView(_core);
                _registerView.RegisterSuccess += OnRegisterSuccess;
                _registerView.BackToLoginRequested += OnBackToLoginRequested;
            }

            _contentHost.Content = _registerView;
        }

        private void OnBackToLoginRequested()
        {
            if (_contentHost == null)
                return;

            _contentHost.Content = _loginView;
        }

        // Wenn die Registierung erfolgreich ist, wechselt es auf die Login-Seite
        private void OnRegisterSuccess()
        {
            if (_contentHost == null)
                return;

            _loginView.ViewModel.UpdateStatus("Registrierung erfolgreich. Sie sind jetzt eingeloggt.", Brushes.Green);
            _contentHost.Content = _loginView;

            // Registration goes down the same path as a login, and ShowMainWindow still refuses if
            // the core reports no logged-in user.
            OnLoginSuccess();
        }

        // Wenn ein erfolgreicher Login → MainWindow öffnen
        private void OnLoginSuccess()
        {
            _loginView.ViewModel.UpdateStatus("Login erfolgreich.", Brushes.Green);
            ShowMainWindow();
        }

        private void ShowMainWindow()
        {
            // A success event alone does not open the main window; the core's auth state must
            // confirm the login.
            if (!_core.Auth.IsLoggedIn)
            {
                _loginView.ViewModel.UpdateStatus("Bitte zuerst anmelden.", Brushes.Red);
                return;
            }

            var mainWnd = new MainWindow(_core);
            mainWnd.OnLogout += OnLogoutFromMainWindow;
            mainWnd.OnRequestExit += OnRequestExitFromMainWindow;

            // The MainWindow role moves to the new window, while this one is only hidden, not
            // closed, so logout can show it again.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = mainWnd;

            mainWnd.Show();
            this.Hide();
        }

        private void OnLogoutFromMainWindow()
        {
            // The task is discarded, so the login window reappears without waiting for the game to
            // close.
            _ = _core.CloseGameIfRunningAsync();
            _loginView.ViewModel.UpdateStatus("Erfolgreich abgemeldet.", Brushes.DarkOrange);
            _loginView.ViewModel.Username = string.Empty;
            _loginView.ViewModel.Password = string.Empty;

            if (_contentHost != null)
                _contentHost.Content = _loginView;

            this.Show();
        }

        private void OnRequestExitFromMainWindow()
        {
            _ = _core.CloseGameIfRunningAsync();
            this.Close();
        }

        /// <summary>
        /// On close this runs the game shutdown again and disposes LoginView.Rpc, which, being
        /// static, belongs to the LoginView type rather than to _loginView.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            _ = _core.CloseGameIfRunningAsync();
            LoginView.Rpc.Dispose();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
