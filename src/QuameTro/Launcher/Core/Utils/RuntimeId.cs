/*
 * Maps the running OS to a runtime identifier. Only macOS checks the process architecture, and
 * unrecognised systems fall back to "win-x64".
 */
using System;
using System.Runtime.InteropServices;

namespace QuameTro.Launcher.Core.Utils;

public static class RuntimeId
{
    public static string GetVelopackRuntimeId()
    {
        if (OperatingSystem.IsWindows())
        {
            return "win-x64";
        }

        if (OperatingSystem.IsLinux())
        {
            return "linux-x64";
        }

        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        }

        return "win-x64";
    }
}
