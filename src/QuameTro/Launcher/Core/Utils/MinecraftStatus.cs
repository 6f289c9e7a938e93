/*
 * Pings a Minecraft server over TCP with the status handshake. It connects with a timeout, then
 * sends a handshake and a status request as length-prefixed VarInt packets. It reads one JSON
 * reply and extracts the player counts and description. Latency is the TCP connect time only. Any
 * failure, including a timeout or malformed reply, yields the offline tuple of -1 values and "-".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace QuameTro.Launcher.Core.Utils;

public static class MinecraftStatus
{
    public static (bool online, int latency, int players, int max, string motd) Query(string host, int port, int timeout = 3000)
    {
        try
        {
            using var client = new TcpClient();
            var stopwatch = Stopwatch.StartNew();
            var iar = client.BeginConnect(host, port, null, null);
            // The wait handle bounds the connect by the timeout, which a plain synchronous
            // TcpClient.Connect does not offer.
            var wait = iar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout));
            if (!wait)
            {
                return (false, -1, -1, -1, "-");
            }

            client.EndConnect(iar);
            stopwatch.Stop();
            var latency = (int)Math.Clamp(stopwatch.ElapsedMilliseconds, 0, int.MaxValue);

            var stream = client.GetStream();
            // A stalled reply then throws and lands in the catch below.
            stream.ReadTimeout = timeout;

            var handshake = new MemoryStream();
            var writer = new BinaryWriter(handshake);
            // Handshake fields in order: packet id 0, protocol version 340, host, port, and next
            // state 1 for status.
            WriteVarInt(writer, 0x00);
            WriteVarInt(writer, 340);
            // The prefix counts the host name's UTF-8 bytes.
            var hostBytes = System.Text.Encoding.UTF8.GetBytes(host);
            WriteVarInt(writer, hostBytes.Length);
            writer.Write(hostBytes);
            writer.Write((ushort)port);
            WriteVarInt(writer, 0x01);
            WritePacket(stream, handshake.ToArray());

            var statusRequest = new MemoryStream();
            var statusWriter = new BinaryWriter(statusRequest);
            WriteVarInt(statusWriter, 0x00);
            WritePacket(stream, statusRequest.ToArray());

            // Skips the reply's packet length and packet id; the next VarInt is the JSON byte
            // length. A -1 from ReadVarInt makes the array allocation throw, which is reported as
            // offline.
            _ = ReadVarInt(stream);
            _ = ReadVarInt(stream);
            var jsonLength = ReadVarInt(stream);
            var jsonData = new byte[jsonLength];

            var totalRead = 0;
            // Read may return fewer bytes than requested, so the loop runs until the whole JSON
            // has arrived.
            while (totalRead < jsonLength)
            {
                var read = stream.Read(jsonData, totalRead, jsonLength - totalRead);
                if (read <= 0)
                {
                    throw new IOException("Unexpected end of stream while reading server status");
                }

                totalRead += read;
            }

            var jsonStatus = System.Text.Encoding.UTF8.GetString(jsonData);
            var status = JObject.Parse(jsonStatus);

            var onlinePlayers = status["players"]?["online"]?.Value<int>() ?? -1;
            var maxPlayers = status["players"]?["max"]?.Value<int>() ?? -1;
            var motd = "-";
            var descriptionToken = status["description"];
            if (descriptionToken is not null)
            {
                // The description is either a plain string or a chat object; an object without
                // "text" yields its raw JSON as the motd.
                if (descriptionToken.Type == JTokenType.String)
                {
                    motd = descriptionToken.Value<string>() ?? "-";
                }
                else
                {
                    motd = descriptionToken["text"]?.Value<string>() ?? descriptionToken.ToString();
                }
            }
            return (true, latency, onlinePlayers, maxPlayers, motd);
        }
        catch
        {
            return (false, -1, -1, -1, "-");
        }
    }

    private static void WritePacket(NetworkStream stream, byte[] data)
    {
        var packet = new MemoryStream();
        var writer = new BinaryWriter(packet);
        WriteVarInt(writer, data.Length);
        writer.Write(data);
        stream.Write(packet.ToArray(), 0, (int)packet.Length);
    }

    /// <summary>
    /// Base-128 with the low bits first: seven bits per byte, and the high bit is set on every byte
    /// but the last. Example: 300 writes 0xAC then 0x02.
    /// </summary>
    private static void WriteVarInt(BinaryWriter writer, int value)
    {
        while (true)
        {
            if ((value & ~0x7F) == 0)
            {
                writer.Write((byte)value);
                return;
            }

            writer.Write((byte)((value & 0x7F) | 0x80));
            value >>= 7;
        }
    }

    private static int ReadVarInt(NetworkStream stream)
    {
        var result = 0;
        var numRead = 0;
        byte read;

        do
        {
            var raw = stream.ReadByte();
            if (raw == -1)
            {
                return -1;
            }

            read = (byte)raw;
            var value = read & 0x7F;
            result |= value << (7 * numRead);
            numRead++;
            // A VarInt spans at most five bytes; a longer input is rejected as -1, as is end of
            // stream.
            if (numRead > 5)
            {
                return -1;
            }
        }
        while ((read & 0x80) != 0);

        return result;
    }
}
