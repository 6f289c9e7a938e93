using System;
using System.IO;

namespace QuameTro.Launcher.Core.Utils
{
    public static class Logger
    {
        // Path: %APPDATA%\QuameTro\launcher.log
        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "QuameTro"
        );

        /// <summary>
        /// Rotation below builds names from this path by replacing ".log", so the file name must
        /// keep that extension.
        /// </summary>
        private static readonly string LogPath = Path.Combine(FolderPath, "launcher.log");
        /// <summary>
        /// Decimal megabyte: 1,000,000 bytes, not 1,048,576.
        /// </summary>
        private const long MaxLogSizeBytes = 1 * 1000 * 1000; // 1mb

        public static void Log(string message)
        {
            try
            {
                // Ensure the directory exists before writing
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }

                // Rotate log if it exceeds max size (~1 MB).
                // Preserve previous log in a timestamped file before starting fresh.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogSizeBytes)
                {
                    // Move current log to a rotated file
                    var rotatedPath = LogPath.Replace(".log", $"_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                    // Two rotations in the same second produce the same name; the move then throws
                    // and that message is dropped by the catch.
                    File.Move(LogPath, rotatedPath);
                }

                var timestampedMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                
                // The size check runs before the write, so the file can grow past the limit by one
                // message before it rotates.
                File.AppendAllLines(LogPath, new[] { timestampedMessage });
            }
            catch
            {
                // If the log fails, we fail silently so the game keeps running
            }
        }
    }
}
