using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using LorvoRia;
using QuameTro.Launcher.Core.Settings;
using StandIns;

[assembly: AvaloniaTestApplication(typeof(LorvoRia.Tests.TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvoRia.Tests;

/// <summary>
/// One process-wide setup: settings and logs in a temp XDG_CONFIG_HOME, the stand-in API over
/// https with its certificate trusted, the Minecraft server and the Discord client stand-ins.
/// </summary>
public static class TestEnvironment
{
    /// <summary>
    /// The process id keeps concurrent test runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lorvoria-tests-" + Environment.ProcessId);
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string ModpackDir = Path.Combine(RepoRoot, "stubs", "modpack");
    /// <summary>
    /// Lies under the XDG_CONFIG_HOME that Init sets.
    /// </summary>
    public static readonly string LogPath = Path.Combine(Root, "config", "QuameTro", "launcher.log");

    public static System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate = null!;
    public static ApiStandIn Api = null!;
    public static MinecraftServerStandIn Minecraft = null!;
    public static DiscordIpcStandIn Discord = null!;

    /// <summary>
    /// The libc setenv changes the native process environment, so native code such as OpenSSL
    /// reading SSL_CERT_FILE sees the values as well.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "run"));
        SetEnv("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        SetEnv("XDG_RUNTIME_DIR", Path.Combine(Root, "run"));
        // The test host's own version would be reported otherwise.
        SetEnv("OBL_LAUNCHER_VERSION_OVERRIDE", "1.1.1");

        var pem = Path.Combine(Root, "standin-cert.pem");
        Certificate = StandInCertificate.Create(pem);
        SetEnv("SSL_CERT_FILE", pem);

        Api = ApiStandIn.StartAsync(0, ModpackDir, Certificate).GetAwaiter().GetResult();
        Minecraft = MinecraftServerStandIn.Start(0, "QuameTro Testserver", 20);
        // The socket sits in the XDG_RUNTIME_DIR set above, where Discord IPC clients look for it.
        Discord = DiscordIpcStandIn.Start(Path.Combine(Root, "run", "discord-ipc-0"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Fresh settings against the stand-ins, signed out, with a new empty game directory.
    /// </summary>
    public static LauncherSettings ResetSettings(ApiStandIn? api = null)
    {
        var s = SettingsManager.Current;
        var baseUrl = (api ?? Api).BaseUrl;
        s.ApiBaseUrl = baseUrl;
        s.DownloadBaseUrl = baseUrl + "files/";
        s.ManifestUrl = baseUrl + "manifest.json";
        s.MinecraftServerIp = "127.0.0.1";
        s.MinecraftServerPort = Minecraft.Port;
        // A new path for each call, so the game directory starts empty.
        s.GameDirectory = Path.Combine(Root, "game-" + Guid.NewGuid().ToString("N"));
        s.ModpackVersion = "1.0.0";
        s.LastModpackSync = null;
        s.AuthToken = null;
        s.User = null;
        s.RememberMe = false;
        s.QuickStartEnabled = false;
        s.DiscordRichPresenceEnabled = true;
        s.RamInGb = 2;
        // Saved, so anything that reads the settings from disk sees the reset values.
        SettingsManager.Save();
        return s;
    }

    public static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Waits for a condition while the UI thread keeps running its jobs.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 20000)
    {
        // Polls every 50 ms and runs the queued UI jobs between checks, since the headless
        // dispatcher does not run them on its own while a test awaits. It throws TimeoutException
        // after timeoutMs. After success it runs the jobs once more, so updates caused by the met
        // condition are applied.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("Condition not met in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Returns an empty string until the launcher has written a log.
    /// </summary>
    public static string ReadLog() => File.Exists(LogPath) ? File.ReadAllText(LogPath) : string.Empty;

    private static void SetEnv(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        SetNativeEnv(name, value, 1);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder until it finds the folder that contains QuameTro.sln.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "QuameTro.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("QuameTro.sln not found.");
    }
}
