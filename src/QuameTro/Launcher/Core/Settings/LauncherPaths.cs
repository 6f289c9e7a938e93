/*
 * Maps manifest entry paths onto a game directory and checks that directory's state. The root is
 * fixed at construction and must not be blank; the mods and config folders are derived from it on
 * each access. Every path returned by GetLocalPathForManifestEntry passes through KeepInsideRoot,
 * which throws IOException for any entry that resolves outside the root.
 */
namespace QuameTro.Launcher.Core.Settings;

public class LauncherPaths
{
    public string MinecraftRoot { get; }

    public string ModsDir => Path.Combine(MinecraftRoot, "mods");
    public string ConfigDir => Path.Combine(MinecraftRoot, "config");
    public string MinecraftRootFilesDir => MinecraftRoot; // Root of the game dir

    public LauncherPaths(string minecraftRoot)
    {
        if (string.IsNullOrWhiteSpace(minecraftRoot))
            throw new ArgumentException("minecraftRoot must not be empty.", nameof(minecraftRoot));

        MinecraftRoot = minecraftRoot;
    }

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(MinecraftRoot);
        Directory.CreateDirectory(ModsDir);
        Directory.CreateDirectory(ConfigDir);
    }
    
    /// <summary>
    /// Any file or subfolder in mods counts as installed. I/O errors such as denied access return
    /// false instead of throwing.
    /// </summary>
    public bool IsModpackInstalled()
    {
        try
        {
            if (!Directory.Exists(MinecraftRoot)) return false;
            
            // Check for mods directory and maybe content
            if (!Directory.Exists(ModsDir)) return false;
            
            // Optional: strict check for at least one file
            return Directory.EnumerateFileSystemEntries(ModsDir).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Backslashes become slashes first, so "mods\a.jar" and "mods/a.jar" both map to
    /// ModsDir/a.jar. Prefix matching ignores case.
    /// </summary>
    public string GetLocalPathForManifestEntry(string manifestPath)
    {
        manifestPath = manifestPath.Replace("\\", "/");

        if (manifestPath.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            return KeepInsideRoot(Path.Combine(ModsDir, manifestPath["mods/".Length..]), manifestPath);

        if (manifestPath.StartsWith("config/", StringComparison.OrdinalIgnoreCase))
            return KeepInsideRoot(Path.Combine(ConfigDir, manifestPath["config/".Length..]), manifestPath);

        if (manifestPath.StartsWith("minecraft/", StringComparison.OrdinalIgnoreCase))
            return KeepInsideRoot(Path.Combine(MinecraftRootFilesDir, manifestPath["minecraft/".Length..]), manifestPath);

        if (!manifestPath.Contains("/"))
            return KeepInsideRoot(Path.Combine(MinecraftRootFilesDir, manifestPath), manifestPath);

        // Other paths keep their full relative form: "resourcepacks/x.zip" lands at
        // root/resourcepacks/x.zip.
        return KeepInsideRoot(Path.Combine(MinecraftRoot, manifestPath), manifestPath);
    }

    // A manifest entry may only point at files inside the game dir.
    private string KeepInsideRoot(string localPath, string manifestPath)
    {
        // The trailing separator stops a sibling such as "/games/mc2" from passing as inside
        // "/games/mc". GetFullPath resolves "../" segments and absolute entries, so those that
        // point elsewhere are rejected.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(MinecraftRoot)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(localPath);
        if (!full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new IOException($"Invalid manifest path: {manifestPath}");
        // The combined path is returned, not the normalized full path.
        return localPath;
    }
}
