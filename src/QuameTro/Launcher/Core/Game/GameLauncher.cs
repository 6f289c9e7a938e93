/*
 * Starts the modded Minecraft client through CmlLib. A TCP check first confirms the configured
 * server answers. It then builds an offline session from the stored user, sizes the Java heap from
 * the RAM setting, and lets CmlLib install missing files and build the process for the fixed Forge
 * version. Finally it starts the process with the server address so the client connects directly.
 * The game directory is read once in the constructor, so later changes to it need a new instance.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;

using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.ProcessBuilder;


using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Game
{
    public class GameLauncher
    {
        private readonly MinecraftPath _path;
        private readonly MinecraftLauncher _launcher;
        private const string ForgeVersion = "1.12.2-forge-14.23.5.2860";

        public GameLauncher()
        {
            var s = SettingsManager.Current;
            _path = new MinecraftPath(s.GameDirectory);
            _launcher = new MinecraftLauncher(_path);
        }

        public async Task<Process> LaunchAsync()
        {
            var settings = SettingsManager.Current;


            // Server-Check via TCP
            if (!CheckServerReachable(settings.MinecraftServerIp, settings.MinecraftServerPort))
            {
                Logger.Log("Server ist vor Spielstart nicht erreichbar.");
                throw new Exception("Der Minecraft-Server ist aktuell nicht erreichbar.");
            }

            // 💡 Benutzername + eindeutige UUID
            var username = settings.User?.Username ?? "Player";
            // Without a stored user, a fresh random UUID is made on each launch.
            var uuid = settings.User?.Uuid ?? Guid.NewGuid().ToString();

            // 💡 Offline-Session (du nutzt ja keinen Microsoft Login)
            var session = MSession.CreateOfflineSession(username);
            session.UUID = uuid; // UUID explizit setzen!

            // 💡 Dynamische RAM-Werte
            int maxMb = Math.Max(1024, settings.RamInGb * 1024);
            // The heap floor is 1024 MB, and the minimum is half the maximum capped at 2048.
            // RamInGb 6 gives 6144/2048, 3 gives 3072/1536 and 0 gives 1024/512.
            int minMb = Math.Min(2048, maxMb / 2);

            var launchOption = new MLaunchOption
            {
                Session = session,
                MaximumRamMb = maxMb,
                MinimumRamMb = minMb,
                ServerIp = settings.MinecraftServerIp,
                ServerPort = settings.MinecraftServerPort
            };

            Logger.Log($"Starte Minecraft {ForgeVersion} | USER={username} | UUID={uuid} | RAM={maxMb}MB");


            // 🚀 Installation + Build + Launch
            var process = await _launcher.InstallAndBuildProcessAsync(ForgeVersion, launchOption);
            process.Start();

            Logger.Log($"Minecraft gestartet (PID={process.Id})");

            return process;
        }

        /// <summary>
        /// Blocks the caller for up to timeoutMs waiting for the connect. A timeout or any
        /// exception counts as unreachable.
        /// </summary>
        private static bool CheckServerReachable(string host, int port, int timeoutMs = 1800)
        {
            try
            {
                using var client = new TcpClient();
                var task = client.ConnectAsync(host, port);
                bool completed = task.Wait(timeoutMs);
                return completed && client.Connected;
            }
            catch
            {
                return false;
            }
        }
    }
}
