/*
 * Reveals a file in the platform's file manager. Explorer and Finder select the file itself, while
 * other systems open its parent folder with xdg-open. Missing files and launch failures are
 * ignored without notice.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace QuameTro.Launcher.UI.Platform;

public static class PlatformUtils
{
    public static void OpenContainingFolder(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
        {
            return;
        }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The embedded quotes keep a path with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{fullPath}\"") { UseShellExecute = true });
                return;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", $"-R \"{fullPath}\"");
                return;
            }

            var directory = Path.GetDirectoryName(fullPath) ?? "/";
            Process.Start("xdg-open", $"\"{directory}\"");
        }
        catch (Exception)
        {
        }
    }
}
