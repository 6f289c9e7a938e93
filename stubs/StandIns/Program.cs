// Starts the stand-ins for the community's web API, the Minecraft server and the Discord client on
// this machine and runs until SIGINT/SIGTERM. Each option "--name value" falls back to the
// environment variable STANDIN_NAME (e.g. --api-port / STANDIN_API_PORT), then to the default.
// Options: --api-port 8443, --no-api, --cert-pem PATH (https with a new certificate; plain http
// without), --modpack stubs/modpack, --launcher-version 1.1.1, --modpack-version 1.0.1, --required,
// --mc-port 25599, --motd, --max-players 20, --discord-socket ($XDG_RUNTIME_DIR or temp)/discord-ipc-0.
using System.Runtime.InteropServices;

namespace StandIns;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string Opt(string name, string fallback)
        {
            var i = Array.IndexOf(args, "--" + name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            return Environment.GetEnvironmentVariable("STANDIN_" + name.ToUpperInvariant().Replace('-', '_')) ?? fallback;
        }

        bool Flag(string name)
            => args.Contains("--" + name) || Opt(name, "") is "1" or "true";

        var runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } r ? r : Path.GetTempPath();
        var certPem = Opt("cert-pem", "");

        ApiStandIn? api = null;
        if (!Flag("no-api"))
        {
            api = await ApiStandIn.StartAsync(
                int.Parse(Opt("api-port", "8443")),
                Opt("modpack", "stubs/modpack"),
                certPem.Length > 0 ? StandInCertificate.Create(certPem) : null,
                Opt("launcher-version", "1.1.1"),
                Flag("required"),
                Opt("modpack-version", "1.0.1"));
        }

        using var mc = MinecraftServerStandIn.Start(
            int.Parse(Opt("mc-port", "25599")), Opt("motd", "QuameTro Stand-in-Server"), int.Parse(Opt("max-players", "20")));
        using var discord = DiscordIpcStandIn.Start(Opt("discord-socket", Path.Combine(runtimeDir, "discord-ipc-0")));

        Console.WriteLine($"[standins] ready: api={api?.BaseUrl ?? "off"} mc=127.0.0.1:{mc.Port} discord={discord.SocketPath}"
                          + (api != null && certPem.Length > 0 ? $" cert={certPem}" : ""));

        var stop = new TaskCompletionSource();
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        await stop.Task;

        Console.WriteLine("[standins] stopping");
        if (api != null) await api.DisposeAsync();
        return 0;
    }
}
