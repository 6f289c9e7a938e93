/*
 * Keeps one Discord Rich Presence client for the launcher session and switches its shown state
 * between idle, checking a server and playing. Start creates and initializes the client, records
 * the session start time and shows the idle state. Every setter builds a presence with the same
 * start timestamp and routes it through SafeSetPresence. A null client means not started or
 * already disposed, and each public method then returns without doing anything.
 */
using System;
using DiscordRPC;
using DiscordRPC.Logging;

namespace QuameTro.Launcher.Core.Discord;

/// <summary>
/// Wrapper für Discord Rich Presence (Launcher + Ingame)
/// Start-Zeit bleibt konstant fuer die gesamte Launcher-Session
/// </summary>
public sealed class DiscordRpcService : IDisposable
{
    private const string DISCORD_APP_ID = "YOUR_DISCORD_APP_ID";

    /// <summary>
    /// Null until Start runs and again after a successful Dispose; IsRunning and every setter test
    /// this field first.
    /// </summary>
    private DiscordRpcClient? _client;
    /// <summary>
    /// Set once per client in Start and passed to every presence, so Discord's elapsed timer keeps
    /// counting from launcher start instead of restarting when the shown state changes.
    /// </summary>
    private DateTime _sessionStartUtc;

    /// <summary>
    /// True, wenn der Discord-RPC-Client initialisiert ist.
    /// </summary>
    public bool IsRunning => _client != null;

    /// <summary>
    /// Startet Discord RPC beim Launcher-Start.
    /// </summary>
    public void Start()
    {
        // A second Start call returns here and keeps the first session start time.
        if (_client != null)
            return;

        // Launcher-Session-Start merken
        _sessionStartUtc = DateTime.UtcNow;

        _client = new DiscordRpcClient(DISCORD_APP_ID)
        {
            Logger = new ConsoleLogger(LogLevel.Warning, true)
        };

        _client.OnReady += (_, e) =>
        {
        };

        // The client is initialized before SetLauncherIdle sends the first presence.
        _client.Initialize();

        // Erstes Idle setzen
        SetLauncherIdle();
    }

    /// <summary>
    /// Setzt den Idle-Status im Launcher (nach Launch/Fehler/Start-Abbruch).
    /// </summary>
    public void SetLauncherIdle()
    {
        if (_client == null)
            return;

        var assets = new Assets
        {
            LargeImageKey = "obl_logo",
            LargeImageText = "QuameTro",
            SmallImageKey = "mc",
            SmallImageText = "Minecraft 1.12.2"
        };

        var presence = new RichPresence
        {
            Details = "Launcher geöffnet",
            State = "Bereit zum Deployen",
            Timestamps = new Timestamps(_sessionStartUtc),
            Assets = assets,
            Buttons = new[]
            {
                new Button { Label = "Discord", Url = "https://discord.gg/your-invite" },
                new Button { Label = "Website", Url = "https://www.community-site.example/" }
            }
        };

        SafeSetPresence(presence);
    }

    /// <summary>
    /// Setzt den Status, wenn der Launcher den Server prüft.
    /// </summary>
    public void SetCheckingServer(string? serverName = null)
    {
        if (_client == null)
            return;

        var presence = new RichPresence
        {
            Details = "Prüfe Serverstatus…",
            State = string.IsNullOrWhiteSpace(serverName) ? "QuameTro" : serverName,
            Timestamps = new Timestamps(_sessionStartUtc),
            Assets = new Assets
            {
                LargeImageKey = "obl_logo",
                LargeImageText = "QuameTro",
                SmallImageKey = "mc"
            }
        };

        SafeSetPresence(presence);
    }

    /// <summary>
    /// Setzt den finalen Launch-/Ingame-Status.
    /// </summary>
    public void SetPlaying(string serverDisplay)
    {
        if (_client == null)
            return;

        var presence = new RichPresence
        {
            Details = "Spielt QuameTro",
            State = serverDisplay,
            Timestamps = new Timestamps(_sessionStartUtc),
            Assets = new Assets
            {
                LargeImageKey = "obl_logo",
                LargeImageText = "QuameTro",
                SmallImageKey = "mc",
                SmallImageText = "Ingame"
            }
        };

        SafeSetPresence(presence);
    }

    /// <summary>
    /// Sends the full presence first. If that throws, it retries once with only Details, State and
    /// Timestamps, so assets and buttons are dropped. A second failure is swallowed, so presence
    /// errors never reach callers.
    /// </summary>
    private void SafeSetPresence(RichPresence presence)
    {
        if (_client == null)
            return;

        try
        {
            _client.SetPresence(presence);
        }
        catch
        {
            try
            {
                // letzter Ausweg (keine Assets / keine Buttons)
                _client.SetPresence(new RichPresence
                {
                    Details = presence.Details,
                    State = presence.State,
                    Timestamps = presence.Timestamps,
                    Assets = null
                });
            }
            catch
            {
                // ignorieren
            }
        }
    }

    /// <summary>
    /// Entfernt Presence (z.B. wenn du es explizit willst).
    /// </summary>
    public void Clear()
    {
        if (_client == null)
            return;

        // Only clears what Discord shows. The client stays alive, so any later setter call shows a
        // presence again.
        _client.ClearPresence();
    }

    /// <summary>
    /// Clears the presence before disposing the client. Once the field is nulled, Start can build a
    /// new client with a fresh session start time. Any exception on this path is swallowed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_client != null)
            {
                _client.ClearPresence();
                _client.Dispose();
                _client = null;
            }
        }
        catch
        {
            // ignorieren
        }
    }
}
