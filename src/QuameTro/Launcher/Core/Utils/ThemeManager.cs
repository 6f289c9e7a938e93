/*
 * Switches the Avalonia application's requested theme variant between dark, light and the default,
 * and logs each change. Every method does nothing or returns "light" when no application exists
 * yet.
 */
using Avalonia;
using Avalonia.Styling;

namespace QuameTro.Launcher.Core.Utils;

public static class ThemeManager
{
    public static void SetTheme(string theme)
    {
        var app = Application.Current;
        if (app == null)
        {
            Logger.Log("ThemeManager.SetTheme: Application.Current is null");
            return;
        }

        // Matching ignores case; any other name, such as "system", selects Default so the platform
        // decides.
        var themeVariant = theme.ToLowerInvariant() switch
        {
            "dark" => ThemeVariant.Dark,
            "light" => ThemeVariant.Light,
            _ => ThemeVariant.Default
        };

        Logger.Log($"ThemeManager.SetTheme: Setting theme to '{theme}' (ThemeVariant: {themeVariant})");
        app.RequestedThemeVariant = themeVariant;
        Logger.Log($"ThemeManager.SetTheme: Actual theme is now '{app.ActualThemeVariant}'");
    }

    public static string GetCurrentTheme()
    {
        var app = Application.Current;
        if (app == null) return "light";
        // Only an actual Dark reports "dark", so Default resolving to light reads as "light", and
        // a toggle then sets an explicit variant.
        return app.ActualThemeVariant == ThemeVariant.Dark ? "dark" : "light";
    }

    public static void ToggleTheme()
    {
        var currentTheme = GetCurrentTheme();
        var newTheme = currentTheme == "dark" ? "light" : "dark";
        Logger.Log($"ThemeManager.ToggleTheme: Switching from '{currentTheme}' to '{newTheme}'");
        SetTheme(newTheme);
    }
}
