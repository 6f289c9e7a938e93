using System;
using System.Runtime.InteropServices;

namespace QuameTro.Launcher.Core.Utils
{
    /// <summary>Velopack package selector for the current platform.</summary>
    public static class RuntimeId
    {
        public static string GetVelopackRuntimeId()
        {
            // Every platform other than macOS maps to x64, whatever the actual process
            // architecture.
            if (OperatingSystem.IsWindows())
                return "win-x64";
            if (OperatingSystem.IsLinux())
                return "linux-x64";
            if (OperatingSystem.IsMacOS())
                return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";

            // Platforms not listed fall back to the Windows package.
            return "win-x64";
        }
    }
}
