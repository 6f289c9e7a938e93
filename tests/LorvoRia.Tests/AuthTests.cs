using System.Net.Http.Headers;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using LorvoRia.Views;
using LorvoRia.Views.Pages;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;
using static LorvoRia.Tests.TestEnvironment;

namespace LorvoRia.Tests;

/// <summary>
/// Sign-in, registration, auto-login and the Account page, through the login window, its views
/// and AuthService against the API stand-in.
/// </summary>
public class AuthTests
{
    internal static async Task<(string Name, string Password)> RegisterAccountAsync(LauncherCore core, bool remember = false)
    {
        var name = UniqueName("spieler");
        var (success, error) = await core.Auth.RegisterAsync(name, name + "@example.org", "Passwort#1", remember);
        Assert.True(success, error);
        return (name, "Passwort#1");
    }

    /// <summary>
    /// The login window shows its views inside ContentHost. Right after Show that content must be a
    /// LoginView, otherwise the cast throws.
    /// </summary>
    private static LoginView ShowLoginWindow(out LoginWindow window)
    {
        window = new LoginWindow();
        window.Show();
        return (LoginView)window.FindControl<ContentControl>("ContentHost")!.Content!;
    }

    [AvaloniaFact]
    public async Task Login_OpensMainWindow_WrongPasswordAndEmptyFieldAreRefused()
    {
        ResetSettings();
        var (name, password) = await RegisterAccountAsync(new LauncherCore());
        SettingsManager.Current.AuthToken = null;
        var view = ShowLoginWindow(out var window);
        var vm = view.ViewModel;

        vm.Username = name;
        vm.Password = string.Empty;
        // Split gives the number of "Login-Versuch" entries plus one. If that count is the same
        // after the command, the empty password was refused before any attempt was logged.
        var attempts = ReadLog().Split("Login-Versuch").Length;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Bitte Benutzername und Passwort eingeben.", vm.StatusText);
        Assert.Equal(attempts, ReadLog().Split("Login-Versuch").Length);

        // A wrong password shows a red status, and the window stays open for another try.
        vm.Password = "falsch";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Benutzername oder Passwort ist falsch.", vm.StatusText);
        Assert.Equal(Brushes.Red, vm.StatusBrush);
        Assert.True(window.IsVisible);

        // With the right password the window hides and the user is written to the shared settings.
        vm.Password = password;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Login erfolgreich.", vm.StatusText);
        Assert.False(window.IsVisible);
        Assert.Equal(name, SettingsManager.Current.User!.Username);
    }

    [AvaloniaFact]
    public async Task Register_SignsIn_EmptyFieldAndTakenNameAreRefused()
    {
        ResetSettings();
        var (taken, _) = await RegisterAccountAsync(new LauncherCore());
        SettingsManager.Current.AuthToken = null;
        var view = ShowLoginWindow(out var window);
        var host = window.FindControl<ContentControl>("ContentHost")!;

        // The register command swaps the host's content for a RegisterView, which is then driven
        // through its named controls.
        view.ViewModel.RegisterCommand.Execute(null);
        var register = Assert.IsType<RegisterView>(host.Content);
        var status = register.FindControl<TextBlock>("lblStatus")!;
        // Fills the three boxes and raises a Click on the button. It then waits until the status
        // shows something other than the in-progress text, or until the window has hidden after a
        // successful registration. The && binds tighter than the ||.
        async Task Submit(string name, string email)
        {
            register.FindControl<TextBox>("txtUsername")!.Text = name;
            register.FindControl<TextBox>("txtEmail")!.Text = email;
            register.FindControl<TextBox>("txtPassword")!.Text = "Passwort#1";
            register.FindControl<Button>("btnRegister")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => status.Text is { Length: > 0 } && status.Text != "Registrierung läuft..." || !window.IsVisible);
        }

        // An empty e-mail is refused locally with the three-field message.
        await Submit("neu", string.Empty);
        Assert.Equal("Bitte Benutzername, E-Mail und Passwort eingeben.", status.Text);

        await Submit(taken, "x@example.org");
        Assert.Equal("Der Benutzername ist bereits vergeben.", status.Text);

        // A new name succeeds: the window closes and the stored user carries the given e-mail.
        var name = UniqueName("neu");
        await Submit(name, name + "@example.org");
        Assert.False(window.IsVisible);
        Assert.Equal(name + "@example.org", SettingsManager.Current.User!.Email);
    }

    [AvaloniaFact]
    public async Task AutoLogin_WithRememberMe_OpensMainWindow_OrShowsWhyNot()
    {
        ResetSettings();
        // With remember set, the stored token lets the login window sign in on its own and hide
        // without any input.
        await RegisterAccountAsync(new LauncherCore(), remember: true);

        ShowLoginWindow(out var window);
        await Until(() => !window.IsVisible);

        // Port 1 on localhost refuses the connection, so the auto-login fails, shows the reason
        // and keeps the window open.
        SettingsManager.Current.ApiBaseUrl = "https://127.0.0.1:1/";
        var view = ShowLoginWindow(out window);
        await Until(() => view.ViewModel.StatusText.StartsWith("Automatischer Login fehlgeschlagen"));
        Assert.Equal("Automatischer Login fehlgeschlagen: Die Version-API ist derzeit nicht erreichbar.", view.ViewModel.StatusText);
        Assert.True(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task AccountPage_ShowsUser_TogglesAutoLogin_ResetsSessionAndLogsOut()
    {
        ResetSettings();
        var core = new LauncherCore();
        var (name, _) = await RegisterAccountAsync(core, remember: true);
        // The page runs on the signed-in core and sits in a plain window, which owns the dialogs
        // it opens later.
        var page = new AccountPageView(core);
        var window = new Window { Content = page };
        window.Show();
        var loggedOut = 0;
        page.LogoutRequested += () => loggedOut++;

        // The page loads the user asynchronously, so the test waits for the name before it checks
        // the e-mail and the toggle.
        await Until(() => page.FindControl<TextBlock>("txtUsername")!.Text == name);
        Assert.Equal(name + "@example.org", page.FindControl<TextBlock>("txtEmail")!.Text);
        var toggle = page.FindControl<CheckBox>("toggleAutoLogin")!;
        Assert.True(toggle.IsChecked);
        // Unchecking the toggle writes RememberMe to the settings at once, without any save step.
        toggle.IsChecked = false;
        Assert.False(SettingsManager.Current.RememberMe);

        // Keeps the token, so the server can be asked about it after the reset.
        var token = SettingsManager.Current.AuthToken!;
        page.FindControl<Button>("btnResetToken")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => loggedOut == 1);
        Assert.False(core.Auth.IsLoggedIn);
        // The server no longer knows the old token.
        using var http = new HttpClient();
        // Sends the old token straight to the API with an empty JSON body, bypassing the auth
        // service.
        using var request = new HttpRequestMessage(HttpMethod.Post, Api.BaseUrl + "reset_token.php") { Content = new StringContent("{}") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Contains("\"success\":false", await (await http.SendAsync(request)).Content.ReadAsStringAsync());

        // The reset signed the core out, so a new account is registered. The Logout click is
        // checked without waiting: the counter rises and the token is cleared synchronously.
        await RegisterAccountAsync(core);
        page.FindControl<Button>("btnLogout")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(2, loggedOut);
        Assert.Null(SettingsManager.Current.AuthToken);

        // A password change logs out also when its message is closed by the title bar.
        var (_, password) = await RegisterAccountAsync(core);
        page.FindControl<Button>("btnChangePassword")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.OwnedWindows.Count == 1);
        // Takes the dialog's first three text boxes as current password, new password and
        // repetition.
        var boxes = window.OwnedWindows[0].GetVisualDescendants().OfType<TextBox>().ToList();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (password, "Neu#12345", "Neu#12345");
        // The submit button is identified by the text of its TextBlock content.
        window.OwnedWindows[0].GetVisualDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "PASSWORT ÄNDERN" })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits until the only owned window is the success message. Closing it directly must still
        // lead to the third logout.
        await Until(() => window.OwnedWindows is [{ Title: "Erfolg" }]);
        window.OwnedWindows[0].Close();
        await Until(() => loggedOut == 3);
    }

    [Fact]
    public async Task ChangePasswordAndDeleteAccount_CheckThePasswordAtTheServer()
    {
        ResetSettings();
        var auth = new LauncherCore().Auth;
        var (name, password) = await RegisterAccountAsync(new LauncherCore());

        // A wrong current password is refused. After a real change only the new password signs in.
        Assert.False((await auth.ChangePasswordAsync("falsch", "Neu#12345")).Success);
        Assert.True((await auth.ChangePasswordAsync(password, "Neu#12345")).Success);
        Assert.False((await auth.LoginAsync(name, password, false)).Success);
        Assert.True((await auth.LoginAsync(name, "Neu#12345", false)).Success);

        // A wrong password leaves both the account and the session in place. The right one deletes
        // the account and signs out, after which a login gets the same message as a wrong
        // password.
        var wrong = await auth.DeleteAccountAsync(password);
        Assert.False(wrong.Success);
        Assert.True(auth.IsLoggedIn);
        Assert.True((await auth.DeleteAccountAsync("Neu#12345")).Success);
        Assert.False(auth.IsLoggedIn);
        Assert.Equal("Benutzername oder Passwort ist falsch.", (await auth.LoginAsync(name, "Neu#12345", false)).Error);
    }
}
