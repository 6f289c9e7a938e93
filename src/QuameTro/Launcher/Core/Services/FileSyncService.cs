/*
 * Brings the local game files in line with a downloaded manifest. SyncAsync walks the manifest
 * entries in order and rejects unsafe paths. It checks each local file's SHA-256 through
 * HashService and downloads through DownloadService according to FileSyncMode, verifying each file
 * again afterwards. Unless the mode is CheckOnly, files in the mods and config folders (and the
 * top-level files in Repair mode) that are not listed in the manifest are then deleted. Every path
 * that was acted on or passed over is recorded in the returned FileSyncResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuameTro.Launcher.Core.Models;
using QuameTro.Launcher.Core.Settings;

namespace QuameTro.Launcher.Core.Services;

public class FileSyncService
{
    private readonly LauncherPaths _paths;
    private readonly LauncherConfig _config;
    private readonly DownloadService _downloadService;
    private readonly HashService _hashService;

    public FileSyncService(
        LauncherPaths paths,
        LauncherConfig config,
        DownloadService downloadService,
        HashService hashService)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
        _hashService = hashService ?? throw new ArgumentNullException(nameof(hashService));
    }

    /// <summary>
    /// Synchronisiert Dateien anhand des Manifests.
    /// Prüft Hashes, lädt fehlende / kaputte Dateien nach.
    /// </summary>
    public async Task<FileSyncResult> SyncAsync(
        ManifestRoot manifest,
        IProgress<(string file, double percent)>? progress = null,
        System.Threading.CancellationToken cancellationToken = default,
        FileSyncMode mode = FileSyncMode.Repair)
    {
        if (manifest == null) throw new ArgumentNullException(nameof(manifest));

        _paths.EnsureDirectories();

        var result = new FileSyncResult();

        foreach (var file in manifest.Files)
        {
            // Non-required entries are neither path-checked nor downloaded. They still count as
            // expected during orphan cleanup, so existing copies are kept.
            if (!file.Required) { result.Skipped.Add(file.Path); continue; }

            // One bad entry aborts the whole sync with an IOException. Files handled before it
            // stay as written, and no result is returned.
            if (!IsRelativeWithoutParentSegments(file.Path))
            {
                throw new IOException($"Invalid manifest path: {file.Path}");
            }

            var localPath = _paths.GetLocalPathForManifestEntry(file.Path);
            var remoteUrl = BuildRemoteUrl(file.Path);

            var existedBefore = File.Exists(localPath);
            var hashOk = existedBefore && _hashService.VerifyFile(localPath, file.Sha256);

            // Entscheidung nach gewähltem Modus
            var shouldDownload = mode switch
            {
                FileSyncMode.CheckOnly => false,
                FileSyncMode.DownloadNewOnly => !existedBefore,
                FileSyncMode.Repair => !existedBefore || !hashOk,
                _ => !existedBefore || !hashOk,
            };

            if (shouldDownload)
            {
                IProgress<double>? fileProgress = null;

                if (progress != null)
                {
                    // Adapts the downloader's per-file percentage into the caller's (path,
                    // percent) reports. A new wrapper is made for each file so every report
                    // carries that file's manifest path.
                    fileProgress = new Progress<double>(p =>
                    {
                        progress.Report((file.Path, p));
                    });
                }

                await _downloadService.DownloadFileAsync(
                    remoteUrl,
                    localPath,
                    fileProgress,
                    cancellationToken);

                // Nach Download nochmal prüfen (Netz + Platte sind verlustbehaftet)
                if (!_hashService.VerifyFile(localPath, file.Sha256))
                {
                    throw new IOException($"Hash mismatch after download: {file.Path}");
                }

                // A file counts as Updated only if it existed before this run. Otherwise it counts
                // as Downloaded.
                if (!existedBefore)
                    result.Downloaded.Add(file.Path);
                else result.Updated.Add(file.Path);
            }
            else { result.Skipped.Add(file.Path); }
        }

        // Automatisch überzählige Dateien löschen (außer wenn „CheckOnly“)
        if (mode != FileSyncMode.CheckOnly)
            AutoDeleteUnknownFiles(manifest, result, includeRootFiles: mode == FileSyncMode.Repair);

        return result;
    }


    /// <summary>
    /// Trailing slashes on the configured base are removed before joining, so a base ending in "/"
    /// plus "mods/a.jar" gives exactly one slash between them. A null base uses the built-in
    /// default. The manifest path is appended unchanged.
    /// </summary>
    private string BuildRemoteUrl(string manifestPath)
    {
        var baseUrl = _config.DownloadBaseUrl?.TrimEnd('/') ?? "https://dl.modpack-files.example";
        return $"{baseUrl}/{manifestPath}";
    }

    // -------------------------------------------------------
    //  Auto-Delete orphaned files (mods/config vs manifest)
    // -------------------------------------------------------
    private void AutoDeleteUnknownFiles(ManifestRoot manifest, FileSyncResult result, bool includeRootFiles)
    {
        // Built from every manifest entry, required or not, and compared case-insensitively, so
        // "Mods/A.jar" in the manifest protects "mods/a.jar" on disk.
        var expected = new HashSet<string>(
            manifest.Files.Select(f => Normalize(f.Path)),
            StringComparer.OrdinalIgnoreCase);

        // nur mods/config regelmäßig aufräumen
        DeleteOrphans(_paths.ModsDir, "mods/", expected, result);
        DeleteOrphans(_paths.ConfigDir, "config/", expected, result);

        // optional: root files
        if (includeRootFiles)
        {
            // An empty prefix with a top-level-only search matches root files against bare
            // manifest names such as "options.txt", and leaves every subfolder alone.
            DeleteOrphans(_paths.MinecraftRootFilesDir, "", expected, result, filesOnlyInRoot: true);
        }
    }

    /// <summary>
    /// Turns backslashes into slashes and drops leading slashes, e.g. "\mods\a.jar" becomes
    /// "mods/a.jar".
    /// </summary>
    private static string Normalize(string p)
        => p.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Returns false for null, for a path that is still rooted after normalizing (such as a
    /// drive-letter path), and for any ".." segment, even one padded with spaces. For example,
    /// "mods/../x" is rejected. A leading "/" is stripped by Normalize, so it alone does not make
    /// the path fail.
    /// </summary>
    private static bool IsRelativeWithoutParentSegments(string p)
    {
        if (p == null) return false;
        var normalized = Normalize(p);
        if (Path.IsPathRooted(normalized)) return false;
        return !normalized.Split('/').Any(s => s.Trim() == "..");
    }

    /// <summary>
    /// Maps each file on disk back to its manifest form. For directory "X/mods" and file
    /// "X/mods/sub/a.jar", rel is "sub/a.jar" and manifestPath is "mods/sub/a.jar". Any file whose
    /// normalized form is not in expected is deleted at once.
    /// </summary>
    private void DeleteOrphans(string directory, string prefix, HashSet<string> expected, FileSyncResult result, bool filesOnlyInRoot = false)
    {
        if (!Directory.Exists(directory)) return;

        foreach (var file in Directory.EnumerateFiles(directory, "*", filesOnlyInRoot ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories))
        {
            var rel = file.Substring(directory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var manifestPath = prefix + rel.Replace(Path.DirectorySeparatorChar, '/');

            if (!expected.Contains(Normalize(manifestPath)))
            {
                File.Delete(file);
                // Deleted records the rebuilt, non-normalized manifest-style path.
                result.Deleted.Add(manifestPath);
            }
        }
    }
}
