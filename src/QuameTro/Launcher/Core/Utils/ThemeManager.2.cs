using Avalonia;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using System;

namespace QuameTro.Launcher.Core.Utils
{
    /// <summary>
    /// Manages theme switching for the launcher.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Sets the application theme.
        /// </summary>
        /// <param name="theme">Theme name: "light", "dark", or "auto"</param>
        public static void SetTheme(string theme)
        {
            var app = Application.Current;
            if (app == null)
            {
                Logger.Log("ThemeManager.SetTheme: Application.Current is null");
                return;
            }

            // Any value other than "dark" or "light", including "auto", follows the system
            // setting; a null theme throws here.
            ThemeVariant variant = theme.ToLowerInvariant() switch
            {
                "dark" => ThemeVariant.Dark,
                "light" => ThemeVariant.Light,
                _ => ThemeVariant.Default
            };

            Logger.Log($"ThemeManager.SetTheme: Setting theme to '{theme}' (ThemeVariant: {variant})");

            // Set theme variant
            app.RequestedThemeVariant = variant;
            
            // ActualThemeVariant can still be Default or the previous value if Avalonia has not
            // applied the change yet.
            Logger.Log($"ThemeManager.SetTheme: Actual theme is now '{app.ActualThemeVariant}'");
        }

        /// <summary>
        /// Gets the current theme name.
        /// </summary>
        /// <returns>Current theme: "light" or "dark"</returns>
        public static string GetCurrentTheme()
        {
            var app = Application.Current;
            // Anything other than Dark, including a null application, counts as "light".
            if (app?.ActualThemeVariant == ThemeVariant.Dark)
                return "dark";
            return "light";
        }

        /// <summary>
        /// Toggles between light and dark themes.
        /// </summary>
        public static void ToggleTheme()
        {
            // The toggle is based on the theme actually shown, so it works when the request was
            // "auto".
            var currentTheme = GetCurrentTheme();
            var isDark = currentTheme == "dark";
            var newTheme = isDark ? "light" : "dark";
            Logger.Log($"ThemeManager.ToggleTheme: Switching from '{currentTheme}' to '{newTheme}'");
            SetTheme(newTheme);
        }
    }
}
