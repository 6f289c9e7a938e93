using System;
using Avalonia;
using Velopack;

namespace LorvoRia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's updater hooks must run before anything else.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
