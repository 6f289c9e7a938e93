using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using AvaloniaWebView;
using LorvoRia.Controls;
using LorvoRia.ViewModels;
using LorvoRia.Views;
using LorvoRia.Views.Pages;
using QuameTro.Launcher.Core;
using QuameTro.Launcher.Core.Settings;
using static LorvoRia.Tests.TestEnvironment;

namespace LorvoRia.Tests;

/// <summary>
/// The main window's navigation and its Dashboard, Settings, News pages and Discord presence.
/// </summary>
public class MainWindowTests
{
    /// <summary>
    /// The registration leaves this core signed in, which MainWindow and the pages need.
    /// </summary>
    internal static async Task<LauncherCore> SignedInCoreAsync()
    {
        var core = new LauncherCore();
        await AuthTests.RegisterAccountAsync(core);
        return core;
    }

    [AvaloniaFact]
    public async Task Navigation_ShowsEachPage_AndAccountLogoutReachesTheWindow()
    {
        ResetSettings();
        var window = new MainWindow(await SignedInCoreAsync());
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        var loggedOut = false;
        window.OnLogout += () => loggedOut = true;

        Assert.IsType<DashboardPageView>(vm.CurrentView);
        Assert.True(vm.IsDashboardActive);
        // Combines the launcher version 1.1.1 forced by TestEnvironment with the modpack version
        // 1.0.0 that ResetSettings sets.
        Assert.Equal("Launcher v1.1.1\nModpack v1.0.0", vm.VersionText);

        // Each page key must switch CurrentView to its view type. Account comes last, so the
        // active flags are checked for it afterwards.
        foreach (var (page, type) in new[] { ("Play", typeof(PlayPageView)), ("Modpack", typeof(ModpackPageView)), ("News", typeof(NewsPageView)), ("Settings", typeof(SettingsPage)), ("Account", typeof(AccountPageView)) })
        {
            vm.NavigateCommand.Execute(page);
            Assert.IsType(type, vm.CurrentView);
        }
        Assert.True(vm.IsAccountActive);
        Assert.False(vm.IsDashboardActive);

        var account = (AccountPageView)vm.CurrentView!;
        // Waits until the page shows the user before it clicks Logout.
        await Until(() => account.FindControl<TextBlock>("txtUsername")!.Text != null);
        account.FindControl<Button>("btnLogout")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // No wait is needed here: the logout reaches the window's OnLogout within the click.
        Assert.True(loggedOut);
    }

    [AvaloniaFact]
    public async Task Dashboard_ShowsServerStatusVersionsAndPresence_OfflineWhenServerIsGone()
    {
        var s = ResetSettings();
        var core = await SignedInCoreAsync();
        // Starts the shared client only if an earlier test left it stopped.
        if (!MainWindow.Rpc.IsRunning)
            MainWindow.Rpc.Start();
        MainWindow.Rpc.SetLauncherIdle();
        await Until(() => Discord.Presences.LastOrDefault()?.Details == "Launcher geöffnet");
        var before = Discord.Presences.Count;

        var page = new DashboardPageView(core);
        // The last-sync text is used as the sign that the page's first refresh has finished.
        await Until(() => page.FindControl<TextBlock>("txtLastSync")!.Text != null);
        Assert.Equal("Online", page.FindControl<TextBlock>("txtServerState")!.Text);
        Assert.Equal("Spieler: 0 / 20", page.FindControl<TextBlock>("txtPlayers")!.Text);
        Assert.Equal("QuameTro Testserver", page.FindControl<TextBlock>("txtMotd")!.Text);
        Assert.Equal("Modpack: 1.0.0 (aktuell: 1.0.1)", page.FindControl<TextBlock>("txtModpackVersion")!.Text);
        Assert.Equal("Modpack nicht installiert", page.FindControl<TextBlock>("txtModpackInstalled")!.Text);
        // During the status check the presence switches to "Prüfe Serverstatus…" and afterwards
        // returns to "Launcher geöffnet".
        await Until(() => Discord.Presences.Skip(before).Select(p => p.Details)
            .SkipWhile(d => d != "Prüfe Serverstatus…").Contains("Launcher geöffnet"));

        // Starts a server on a free port and disposes it at once, leaving a port on which nothing
        // listens.
        using (var gone = StandIns.MinecraftServerStandIn.Start(0, "weg", 1))
            s.MinecraftServerPort = gone.Port;
        await page.RefreshAsync();
        Assert.Equal("Offline", page.FindControl<TextBlock>("txtServerState")!.Text);
    }

    [AvaloniaFact]
    public async Task Settings_SaveAppliesAndNotifies_EmptyGameDirectoryIsRefused()
    {
        var s = ResetSettings();
        var window = new MainWindow(await SignedInCoreAsync());
        window.Show();
        await Until(() => Discord.Presences.LastOrDefault()?.Details == "Launcher geöffnet");
        var page = new SettingsPage(new LauncherCore());
        var directory = s.GameDirectory;

        // A blank game directory is refused, yet the theme chosen here has already reached the
        // settings.
        page.FindControl<TextBox>("txtGameDirectory")!.Text = " ";
        page.FindControl<ComboBox>("cmbTheme")!.SelectedIndex = 1;
        page.Save();
        Assert.Equal("Bitte ein Spielverzeichnis angeben.", page.FindControl<TextBlock>("txtStatus")!.Text);
        Assert.Equal("light", s.Theme);

        page.FindControl<TextBox>("txtGameDirectory")!.Text = directory + "-neu";
        // The slider value is taken as whole gigabytes, so 3 becomes RamInGb 3.
        page.FindControl<Slider>("sliderRam")!.Value = 3;
        page.FindControl<CheckBox>("chkDiscord")!.IsChecked = false;
        page.FindControl<CheckBox>("chkQuickStart")!.IsChecked = true;
        var notified = false;
        SettingsManager.SettingsChanged += () => notified = true;
        page.Save();

        Assert.True(notified);
        Assert.Equal((3, "dark", directory + "-neu", true), (s.RamInGb, s.Theme, s.GameDirectory, s.QuickStartEnabled));
        Assert.Equal(ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        // The main window follows the setting: the presence is cleared and the client stopped.
        await Until(() => !MainWindow.Rpc.IsRunning);
        await Until(() => Discord.Presences[^1].Cleared);

        // ResetSettings leaves the theme alone, so the light theme is restored here for the tests
        // that follow.
        s.Theme = "light";
        QuameTro.Launcher.Core.Utils.ThemeManager.SetTheme("light");
        window.Close();
    }

    [AvaloniaFact]
    public void News_ShowsTheChangelogInTheWebView()
    {
        var page = new NewsPageView(new LauncherCore());
        var web = page.FindControl<EmbeddedWebView>("ChangelogWebView")!;

        Assert.Equal("https://www.launcher-news.example/changelog_embed.php", web.Source);
        Assert.Equal(new Uri(web.Source!), ((WebView)web.Content!).Url);
    }
}
