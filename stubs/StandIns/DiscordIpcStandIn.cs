// Stand-in for the Discord desktop client's local IPC socket, for this machine: it accepts the
// Rich Presence handshake and commands on a Unix domain socket and records each presence it gets.
// Frames: int32 LE opcode, int32 LE length, UTF-8 JSON.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class DiscordIpcStandIn : IDisposable
{
    /// <summary>
    /// One SET_ACTIVITY received; Cleared when the activity was null.
    /// </summary>
    public sealed record Presence(bool Cleared, string? Details, string? State);

    private const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;

    private readonly Socket _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Presence> _presences = new();

    public string SocketPath { get; }

    /// <summary>
    /// A snapshot of the presences received so far, oldest first.
    /// </summary>
    public IReadOnlyList<Presence> Presences
    {
        get { lock (_presences) return _presences.ToArray(); }
    }

    private DiscordIpcStandIn(Socket listener, string socketPath)
    {
        _listener = listener;
        SocketPath = socketPath;
    }

    /// <summary>
    /// Listens at socketPath (e.g. $XDG_RUNTIME_DIR/discord-ipc-0); a stale socket file there is
    /// replaced.
    /// </summary>
    public static DiscordIpcStandIn Start(string socketPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(socketPath))!);
        File.Delete(socketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen();
        var standIn = new DiscordIpcStandIn(listener, socketPath);
        _ = standIn.AcceptLoopAsync();
        return standIn;
    }

    public void Stop()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _listener.Dispose();
        File.Delete(SocketPath);
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            Socket connection;
            try
            {
                connection = await _listener.AcceptAsync(_cts.Token);
            }
            catch (Exception) when (_cts.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = ServeAsync(connection);
        }
    }

    private async Task ServeAsync(Socket connection)
    {
        try
        {
            await using var stream = new NetworkStream(connection, ownsSocket: true);
            var header = new byte[8];
            while (true)
            {
                if (await stream.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false, _cts.Token) < 8)
                    break;
                var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await stream.ReadExactlyAsync(body, _cts.Token);

                switch (opcode)
                {
                    case OpHandshake:
                        // The handshake's v and client_id are only logged, never checked, and the
                        // READY reply always names the fixed user id 1 "standin". The Discord
                        // client answers with the signed-in user instead, and it closes the
                        // connection for an invalid client id.
                        var hello = JsonNode.Parse(body);
                        Console.WriteLine($"[discord] handshake (v {hello?["v"]}, client_id {hello?["client_id"]})");
                        await SendAsync(stream, OpFrame, new JsonObject
                        {
                            ["cmd"] = "DISPATCH",
                            ["evt"] = "READY",
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["config"] = new JsonObject
                                {
                                    ["cdn_host"] = "cdn.discordapp.com",
                                    ["api_endpoint"] = "//discord.com/api",
                                    ["environment"] = "production"
                                },
                                ["user"] = new JsonObject
                                {
                                    ["id"] = "1",
                                    ["username"] = "standin",
                                    ["discriminator"] = "0",
                                    ["avatar"] = null
                                }
                            }
                        }.ToJsonString());
                        break;
                    case OpFrame:
                        await SendAsync(stream, OpFrame, HandleCommand(JsonNode.Parse(body)));
                        break;
                    case OpPing:
                        await SendAsync(stream, OpPong, Encoding.UTF8.GetString(body));
                        break;
                    case OpClose:
                        Console.WriteLine("[discord] client closed the connection");
                        return;
                    default:
                        Console.WriteLine($"[discord] unknown opcode {opcode}, closing");
                        return;
                }
            }
            Console.WriteLine("[discord] client disconnected");
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or EndOfStreamException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            Console.WriteLine($"[discord] connection ended ({ex.GetType().Name})");
        }
        finally
        {
            // As Discord does, a presence ends with the connection of the client that set it.
            lock (_presences) _presences.Add(new Presence(true, null, null));
            Console.WriteLine("[discord] presence cleared (client gone)");
        }
    }

    private string HandleCommand(JsonNode? frame)
    {
        var cmd = frame?["cmd"]?.GetValue<string>();
        var activity = frame?["args"]?["activity"];
        if (cmd == "SET_ACTIVITY")
        {
            var presence = activity is JsonObject a
                ? new Presence(false, a["details"]?.GetValue<string>(), a["state"]?.GetValue<string>())
                : new Presence(true, null, null);
            lock (_presences) _presences.Add(presence);
            Console.WriteLine(presence.Cleared
                ? "[discord] presence cleared"
                : $"[discord] presence: details=\"{presence.Details}\" state=\"{presence.State}\" image=\"{activity?["assets"]?["large_image"]}\" buttons={activity?["buttons"]?.AsArray().Count ?? 0}");
        }
        else
        {
            Console.WriteLine($"[discord] command {cmd}");
        }

        // Every command gets an echo of cmd, nonce and the activity sent, with evt null, even a
        // command it does not know. Discord answers an unsupported command with an ERROR event
        // instead.
        return new JsonObject
        {
            ["cmd"] = cmd,
            ["data"] = activity?.DeepClone(),
            ["evt"] = null,
            ["nonce"] = frame?["nonce"]?.DeepClone()
        }.ToJsonString();
    }

    private static async Task SendAsync(NetworkStream stream, int opcode, string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
    }
}
