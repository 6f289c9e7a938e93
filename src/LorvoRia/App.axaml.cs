/*
 * Starts the desktop app: registers the web view, applies a saved theme and opens the login window
 * once the launcher's update check allows it. Initialize loads the XAML and applies the theme,
 * which must be either "dark" or "light", falling back to light when the setting is invalid or
 * loading fails. At desktop startup the update bootstrap runs first and may stop the window from
 * opening. On exit, the saved auth token is erased unless RememberMe is set.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using LorvoRia.Views;
using AvaloniaWebView;
using WebViewCore.Configurations;

namespace LorvoRia;

public partial class App : Application
{
    public override void RegisterServices()
    {
        base.RegisterServices();
        AvaloniaWebViewBuilder.Initialize(null);
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        try
        {
            var theme = QuameTro.Launcher.Core.Settings.SettingsManager.Current.Theme;
            // The check is case-sensitive, so a stored "Dark" also becomes "light", and the
            // corrected value is saved for the next start.
            if (string.IsNullOrWhiteSpace(theme) || (theme != "dark" && theme != "light"))
            {
                theme = "light";
                QuameTro.Launcher.Core.Settings.SettingsManager.Current.Theme = theme;
                QuameTro.Launcher.Core.Settings.SettingsManager.Save();
            }
            QuameTro.Launcher.Core.Utils.Logger.Log($"App.Initialize: Loading theme '{theme}'");
            QuameTro.Launcher.Core.Utils.ThemeManager.SetTheme(theme);
        }
        catch (Exception ex)
        {
            // The app still starts in the light theme, but this fallback call is outside the try.
            QuameTro.Launcher.Core.Utils.Logger.Log($"App.Initialize: Theme loading failed: {ex.Message}");
            QuameTro.Launcher.Core.Utils.ThemeManager.SetTheme("light");
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            desktop.Startup += async (_, _) =>
            {
                var restarting = await QuameTro.Launcher.Core.Update.LauncherUpdateBootstrap.RunAsync();
                // When the bootstrap reports a restart, no login window is created or shown.
                if (restarting)
                {
                    return;
                }

                desktop.MainWindow = new LoginWindow();
                desktop.MainWindow.Show();
            };
            desktop.Exit += (_, _) =>
            {
                try
                {
                    var settings = QuameTro.Launcher.Core.Settings.SettingsManager.Current;
                    // Clearing and saving the token here means the next start has no saved
                    // session; any error is swallowed so exit goes on.
                    if (!settings.RememberMe)
                    {
                        settings.AuthToken = null;
                        QuameTro.Launcher.Core.Settings.SettingsManager.Save();
                    }
                }
                catch { }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // The matches are copied with ToArray first, because removing items from a collection
        // while enumerating it directly would throw.
        foreach (var plugin in BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray())
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
