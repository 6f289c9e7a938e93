using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Utils
{
    /// <summary>
    /// Utility to query the status of a Minecraft server (includes Ping, Player Count, and MOTD).
    /// </summary>
    public static class MinecraftStatus
    {
        /// <summary>
        /// Queries the Minecraft server status (status, ping, player count, MOTD).
        /// </summary>
        public static (bool Online, int Ping, int Players, int MaxPlayers, string MOTD) Query(string host, int port, int timeout = 3000)
        {
            // Any failure, including DNS, protocol or JSON errors, ends in the same offline tuple
            // (false, -1, -1, -1, "-").
            try
            {
                using (var client = new TcpClient())
                {
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // BeginConnect plus WaitOne bounds the connect time, which TcpClient.Connect
                    // alone does not.
                    var connectTask = client.BeginConnect(host, port, null, null);
                    var success = connectTask.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout));

                    if (!success)
                        return (false, -1, -1, -1, "-");

                    client.EndConnect(connectTask);
                    stopwatch.Stop();
                    // Ping is the TCP connect time only, not a protocol ping/pong round trip.
                    var ping = (int)Math.Clamp(stopwatch.ElapsedMilliseconds, 0, int.MaxValue);
                    
                    var stream = client.GetStream();
                    // Only reads are bounded by the timeout; writes have no timeout set.
                    stream.ReadTimeout = timeout;

                    // 1. Send Handshake
                    // Protocol version 340 = 1.12.2
                    var handshakeStream = new MemoryStream();
                    using (var writer = new BinaryWriter(handshakeStream))
                    {
                        WriteVarInt(writer, 0x00); // Packet ID: Handshake
                        WriteVarInt(writer, 340);     // Protocol version for 1.12.2
                        // The length prefix counts chars while the bytes written are UTF-8, so
                        // they match only for ASCII host names.
                        WriteVarInt(writer, host.Length);
                        writer.Write(Encoding.UTF8.GetBytes(host));
                        // BinaryWriter writes little-endian; the port is placed in the handshake
                        // exactly as written here.
                        writer.Write((ushort)port);
                        // 1 selects the status state; the server answers the following request
                        // with its JSON status.
                        WriteVarInt(writer, 1); // Next state: Ping
                    }

                    WritePacket(stream, handshakeStream.ToArray());

                    // 2. Send Status Request
                    var statusRequestStream = new MemoryStream();
                    using (var writer = new BinaryWriter(statusRequestStream))
                    {
                        WriteVarInt(writer, 0x00); // Packet ID: Status Request
                    }

                    WritePacket(stream, statusRequestStream.ToArray());

                    // 3. Read Status Response
                    var responseLength = ReadVarInt(stream);
                    var responsePacketId = ReadVarInt(stream);

                    var jsonLength = ReadVarInt(stream);
                    // ReadVarInt returns -1 on failure, which makes this allocation throw and
                    // lands in the offline result.
                    var jsonBuffer = new byte[jsonLength];
                    var totalRead = 0;
                    while (totalRead < jsonLength)
                    {
                        var bytesRead = stream.Read(jsonBuffer, totalRead, jsonLength - totalRead);
                        if (bytesRead <= 0)
                            throw new IOException("Unexpected end of stream while reading server status");
                        totalRead += bytesRead;
                    }
                    var json = Encoding.UTF8.GetString(jsonBuffer);

                    var response = JObject.Parse(json);
                    // Missing player fields give -1 while the server still reports as online.
                    var onlinePlayers = response["players"]?["online"]?.Value<int>() ?? -1;
                    var maxPlayers = response["players"]?["max"]?.Value<int>() ?? -1;
                    var motd = "-";

                    // Parse MOTD - can be string or component
                    var desc = response["description"];
                    if (desc != null)
                    {
                        if (desc.Type == JTokenType.String)
                        {
                            motd = desc.Value<string>() ?? "-";
                        }
                        else
                        {
                            // Try to get text from component
                            motd = desc["text"]?.Value<string>() ?? desc.ToString();
                        }
                    }

                    return (true, ping, onlinePlayers, maxPlayers, motd);
                }
            }
            catch
            {
                return (false, -1, -1, -1, "-");
            }
        }

        private static void WritePacket(NetworkStream stream, byte[] data)
        {
            var packetStream = new MemoryStream();
            var writer = new BinaryWriter(packetStream);
            
            // Each packet is framed as a VarInt length followed by its payload.
            WriteVarInt(writer, data.Length);
            writer.Write(data);
            
            stream.Write(packetStream.ToArray(), 0, (int)packetStream.Length);
        }

        /// <summary>
        /// Example: 300 is written as 0xAC 0x02, low seven bits first with 0x80 marking that more
        /// bytes follow.
        /// </summary>
        private static void WriteVarInt(BinaryWriter writer, int value)
        {
            while (true)
            {
                // Negative values never pass this test, and the arithmetic shift keeps them
                // negative, so the loop never ends for them.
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
            int numRead = 0;
            int result = 0;
            byte read;
            do
            {
                int readByteValue = stream.ReadByte();
                if (readByteValue == -1) return -1;

                read = (byte)readByteValue;
                int value = (read & 0x7F);
                result |= (value << (7 * numRead));

                numRead++;
                // A 32-bit VarInt takes at most 5 bytes; a longer run is rejected as -1.
                if (numRead > 5)
                {
                    return -1;
                }
            } while ((read & 0x80) != 0);

            return result;
        }
    }
}
