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

    public string GetLocalPathForManifestEntry(string manifestPath)
    {
        manifestPath = manifestPath.Replace("\\", "/");

        if (manifestPath.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(ModsDir, manifestPath["mods/".Length..]);

        if (manifestPath.StartsWith("config/", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(ConfigDir, manifestPath["config/".Length..]);

        if (manifestPath.StartsWith("minecraft/", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(MinecraftRootFilesDir, manifestPath["minecraft/".Length..]);

        if (!manifestPath.Contains("/"))
            return Path.Combine(MinecraftRootFilesDir, manifestPath);

        return Path.Combine(MinecraftRoot, manifestPath);
    }
}
