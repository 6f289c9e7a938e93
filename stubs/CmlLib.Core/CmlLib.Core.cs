// Stand-in for the CmlLib.Core package (not served on this machine), for this project.
// Only the members the launcher calls: it reads an installed version JSON and builds the java process.
using System.Diagnostics;
using System.Text.Json;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    public class MinecraftPath
    {
        public MinecraftPath(string basePath) => BasePath = Path.GetFullPath(basePath);

        public string BasePath { get; }
        public string Versions => Path.Combine(BasePath, "versions");
        public string Library => Path.Combine(BasePath, "libraries");
        public string Assets => Path.Combine(BasePath, "assets");
    }

    public class MinecraftLauncher
    {
        private readonly MinecraftPath _path;

        public MinecraftLauncher(MinecraftPath path) => _path = path;

        /// <summary>
        /// Reads versions/&lt;id&gt;/&lt;id&gt;.json and builds (does not start) the java process.
        /// Nothing is downloaded: the version has to be installed already.
        /// </summary>
        public async Task<Process> InstallAndBuildProcessAsync(string versionName, MLaunchOption option)
        {
            var dir = Path.Combine(_path.Versions, versionName);
            var jsonPath = Path.Combine(dir, versionName + ".json");
            if (!File.Exists(jsonPath))
                throw new FileNotFoundException($"Version {versionName} is not installed: {jsonPath} not found.", jsonPath);

            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(jsonPath));
            var root = doc.RootElement;
            string? Str(string name) => root.TryGetProperty(name, out var v) ? v.GetString() : null;

            var mainClass = Str("mainClass") ?? throw new InvalidDataException($"{jsonPath} has no mainClass.");
            var id = Str("id") ?? versionName;

            var classpath = new List<string>();
            if (root.TryGetProperty("libraries", out var libs))
            {
                foreach (var lib in libs.EnumerateArray())
                {
                    // group:artifact:version -> group/path/artifact/version/artifact-version.jar
                    var parts = lib.GetProperty("name").GetString()!.Split(':');
                    classpath.Add(Path.Combine(_path.Library, Path.Combine(parts[0].Split('.')),
                        parts[1], parts[2], $"{parts[1]}-{parts[2]}.jar"));
                }
            }
            classpath.Add(Path.Combine(dir, versionName + ".jar"));

            var session = option.Session ?? Auth.MSession.CreateOfflineSession("Player");
            var values = new Dictionary<string, string>
            {
                ["${auth_player_name}"] = session.Username,
                ["${version_name}"] = id,
                ["${game_directory}"] = _path.BasePath,
                ["${assets_root}"] = _path.Assets,
                ["${assets_index_name}"] = Str("assets") ?? id,
                ["${auth_uuid}"] = session.UUID,
                ["${auth_access_token}"] = session.AccessToken,
                ["${user_type}"] = session.UserType,
                ["${version_type}"] = Str("type") ?? "",
            };

            var psi = new ProcessStartInfo("java")
            {
                WorkingDirectory = _path.BasePath,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add($"-Xmx{option.MaximumRamMb}m");
            psi.ArgumentList.Add($"-Xms{option.MinimumRamMb}m");
            psi.ArgumentList.Add("-cp");
            psi.ArgumentList.Add(string.Join(Path.PathSeparator, classpath));
            psi.ArgumentList.Add(mainClass);
            foreach (var arg in (Str("minecraftArguments") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                psi.ArgumentList.Add(values.TryGetValue(arg, out var v) ? v : arg);
            if (!string.IsNullOrEmpty(option.ServerIp))
            {
                psi.ArgumentList.Add("--server");
                psi.ArgumentList.Add(option.ServerIp);
                psi.ArgumentList.Add("--port");
                psi.ArgumentList.Add(option.ServerPort.ToString());
            }

            return new Process { StartInfo = psi };
        }
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string Username { get; set; } = "";
        public string UUID { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string UserType { get; set; } = "legacy";

        public static MSession CreateOfflineSession(string username) => new()
        {
            Username = username,
            UUID = Guid.NewGuid().ToString("N"),
            AccessToken = "access_token",
        };
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public Auth.MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public int MinimumRamMb { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
    }
}
