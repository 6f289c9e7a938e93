/*
 * Appends timestamped lines to a log in the user's application-data folder and renames it aside
 * with a timestamp once it passes about 1 MB. Any I/O error is swallowed, so logging never throws.
 */
using System;
using System.IO;

namespace QuameTro.Launcher.Core.Utils;

public static class Logger
{
    private static readonly string FolderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuameTro");

    private static readonly string LogPath = Path.Combine(
        FolderPath,
        "launcher.log");

    private const long MaxLogSizeBytes = 1_000_000;

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(FolderPath);

            // Size is checked before each write, so the file can exceed the limit by one line.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogSizeBytes)
            {
                var backupPath = LogPath.Replace(".log", $"_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                File.Move(LogPath, backupPath);
            }

            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            File.AppendAllLines(LogPath, new[] { line });
        }
        catch
        {
        }
    }
}
