// Stand-in for the community's Minecraft 1.12.2 server, for this machine: it listens on 127.0.0.1
// and answers the server-list status handshake and ping. Nobody can join it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace StandIns;

public sealed class MinecraftServerStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly string _motd;
    private readonly int _maxPlayers;

    public int Port { get; }

    private MinecraftServerStandIn(TcpListener listener, string motd, int maxPlayers)
    {
        _listener = listener;
        _motd = motd;
        _maxPlayers = maxPlayers;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Listens on 127.0.0.1:port (0 = a free port).
    /// </summary>
    public static MinecraftServerStandIn Start(int port, string motd, int maxPlayers)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new MinecraftServerStandIn(listener, motd, maxPlayers);
        _ = server.AcceptLoopAsync();
        return server;
    }

    public void Stop()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _listener.Stop();
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch (Exception) when (_cts.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var peer = client.Client.RemoteEndPoint;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var answered = false;
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var statusState = false;
                while (await ReadPacketAsync(stream, timeout.Token) is { } packet)
                {
                    var reader = new MemoryStream(packet);
                    var id = ReadVarInt(reader);
                    if (!statusState && id == 0x00)
                    {
                        // Handshake: protocol version, host, port, next state (1 = status).
                        var protocol = ReadVarInt(reader);
                        var hostLength = ReadVarInt(reader);
                        reader.Position += hostLength + 2;
                        var nextState = ReadVarInt(reader);
                        // Only the status state is served, so a handshake for login (next state 2)
                        // closes the connection here. A 1.12.2 server would go on to the login
                        // sequence.
                        if (nextState != 1)
                        {
                            Console.WriteLine($"[mc] {peer}: handshake for state {nextState} refused (status only)");
                            return;
                        }
                        statusState = true;
                        Console.WriteLine($"[mc] {peer}: handshake (protocol {protocol})");
                    }
                    else if (statusState && id == 0x00)
                    {
                        // Online players are always 0, and the reply has no player sample or
                        // favicon. A real server reports the players connected at that time.
                        var json = JsonSerializer.Serialize(new
                        {
                            version = new { name = "1.12.2", protocol = 340 },
                            players = new { max = _maxPlayers, online = 0 },
                            description = new { text = _motd }
                        });
                        var body = new MemoryStream();
                        WriteVarInt(body, 0x00);
                        var bytes = Encoding.UTF8.GetBytes(json);
                        WriteVarInt(body, bytes.Length);
                        body.Write(bytes);
                        await WritePacketAsync(stream, body.ToArray(), timeout.Token);
                        answered = true;
                        Console.WriteLine($"[mc] {peer}: status sent (motd \"{_motd}\", 0/{_maxPlayers} players)");
                    }
                    else if (statusState && id == 0x01)
                    {
                        // Ping: the pong carries the same 8-byte payload back.
                        await WritePacketAsync(stream, packet, timeout.Token);
                        Console.WriteLine($"[mc] {peer}: ping answered");
                        return;
                    }
                    else
                    {
                        Console.WriteLine($"[mc] {peer}: unexpected packet 0x{id:x2}, closing");
                        return;
                    }
                }
            }

            if (!answered)
                Console.WriteLine($"[mc] {peer}: connected and closed without a request");
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or EndOfStreamException)
        {
            Console.WriteLine($"[mc] {peer}: connection ended ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Returns null when the peer closed the connection before a new packet began.
    /// </summary>
    private static async Task<byte[]?> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        var length = 0;
        var one = new byte[1];
        for (var i = 0; ; i++)
        {
            if (await stream.ReadAsync(one, ct) == 0)
            {
                if (i == 0) return null;
                throw new EndOfStreamException();
            }
            length |= (one[0] & 0x7F) << (7 * i);
            if ((one[0] & 0x80) == 0) break;
            if (i == 4) throw new IOException("VarInt too long");
        }

        if (length <= 0 || length > 32767) throw new IOException("Bad packet length " + length);
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet, ct);
        return packet;
    }

    private static async Task WritePacketAsync(NetworkStream stream, byte[] body, CancellationToken ct)
    {
        var framed = new MemoryStream();
        WriteVarInt(framed, body.Length);
        framed.Write(body);
        await stream.WriteAsync(framed.ToArray(), ct);
    }

    private static int ReadVarInt(Stream stream)
    {
        var result = 0;
        for (var i = 0; i < 5; i++)
        {
            var b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            result |= (b & 0x7F) << (7 * i);
            if ((b & 0x80) == 0) return result;
        }
        throw new IOException("VarInt too long");
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        var v = (uint)value;
        while (v >= 0x80)
        {
            stream.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        stream.WriteByte((byte)v);
    }
}
