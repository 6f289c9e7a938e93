using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace QuameTro.Launcher.UI.Platform
{
    /// <summary>
    /// Every member is static and best-effort, so callers get no signal when the file manager
    /// cannot be launched.
    /// </summary>
    public static class PlatformUtils
    {
        /// <summary>
        /// Opens the platform file explorer and selects/reveals the file at the given full path.
        /// </summary>
        public static void OpenContainingFolder(string fullPath)
        {
            // A missing or empty path is ignored silently rather than opening an arbitrary folder.
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                return;

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // /select, highlights the file in Explorer
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + fullPath + "\"") { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // -R reveals the file in Finder
                    var startInfo = new ProcessStartInfo("open");
                    // ArgumentList passes the path as one argument, so spaces or quotes in it need
                    // no escaping.
                    startInfo.ArgumentList.Add("-R");
                    startInfo.ArgumentList.Add(fullPath);
                    Process.Start(startInfo);
                }
                else
                {
                    // Linux: no portable "select file" CLI; open the folder containing the file
                    string? dir = Path.GetDirectoryName(fullPath);
                    // A bare file name gives an empty directory, not null; only a root path falls
                    // back to "/".
                    string folder = dir ?? "/";
                    var startInfo = new ProcessStartInfo("xdg-open");
                    startInfo.ArgumentList.Add(folder);
                    Process.Start(startInfo);
                }
            }
            catch (Exception)
            {
                // Best-effort only; avoid crashing the UI if shell is unavailable
            }
        }
    }
}
