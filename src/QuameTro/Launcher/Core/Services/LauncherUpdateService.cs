using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Settings;

namespace QuameTro.Launcher.Core.Services
{
    /// <summary>
    /// Verantwortlich für:
    /// - Neue Launcher-EXE herunterladen
    /// </summary>
    public class LauncherUpdateService
    {
        private readonly LauncherConfig _config;
        private readonly DownloadService _downloadService;

        public LauncherUpdateService(LauncherConfig config, DownloadService downloadService)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
        }

        /// <summary>
        /// Lädt die neue Launcher-Version vom Server herunter.
        /// Wir schreiben die Datei in den aktuellen Launcher-Ordner.
        /// </summary>
        public async Task<string> DownloadLauncherUpdateAsync(
            string launcherUpdatePath,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Only the base URL is trimmed. launcherUpdatePath is appended as is, so it needs its
            // own leading slash, as in the example below.
            if (string.IsNullOrWhiteSpace(launcherUpdatePath))
                throw new ArgumentException("LauncherUpdatePath is empty", nameof(launcherUpdatePath));

            // Beispiel:
            // BaseUrl = "https://dl.modpack-files.example"
            // LauncherUpdatePath = "/update/LorvoRiaUpdate.exe"
            // => "https://dl.modpack-files.example/update/LorvoRiaUpdate.exe"
            var fullUrl = _config.DownloadBaseUrl.TrimEnd('/') + launcherUpdatePath;

            // Uses the folder of the running executable. It falls back to the application base
            // directory only when GetDirectoryName returns null.
            var exeDir =
                Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "LorvoRia.exe")
                ?? AppDomain.CurrentDomain.BaseDirectory;

            // Wir downloaden immer als "LorvoRia.new.exe" in den Launcher-Ordner
            var newExePath = Path.Combine(exeDir, "LorvoRia.new.exe");

            // The fixed file name means every call targets the same path in that folder.
            await _downloadService.DownloadFileAsync(fullUrl, newExePath, progress, cancellationToken);

            return newExePath;
        }

        /// <summary>
        /// Derzeit ohne Funktion.
        /// </summary>
        public void StartExternalUpdater(string newExePath)
        {
        }
    }
}
