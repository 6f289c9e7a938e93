using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velopack;

using QuameTro.Launcher.Core.Utils;

using HttpClientHandler = System.Net.Http.HttpClientHandler;
using HttpCompletionOption = System.Net.Http.HttpCompletionOption;
using HttpRequestException = System.Net.Http.HttpRequestException;

namespace QuameTro.Launcher.Core.Update;

/// <summary>
/// Wrapper around Velopack's UpdateManager. It returns true only after an update was downloaded and
/// apply-and-restart was called.
/// </summary>
public static class VelopackLauncherUpdater
{
    /// <summary>
    /// Downloads/applies a Velopack update from the releases feed and restarts the
    /// launcher if changes were staged. Designed to be used by the self‑update service.
    /// </summary>
    public static async Task<bool> ApplyRequiredUpdateAndRestartAsync(string feedUrl)
    {
        // Without a feed URL there is nothing to check, so the call reports no update.
        if (string.IsNullOrWhiteSpace(feedUrl)) return false;

        try
        {
            // If we're not running from a Velopack install, self-update can't work.
            // This is common when running from dist/ or via `dotnet run`.
            //   OBL_ALLOW_SELFUPDATE_WHEN_NOT_INSTALLED=1  (attempts the update anyway)
            // and/or:
            //   OBL_ALLOW_FEED_PROBE=1  (only probes, doesn't attempt apply)
            var allowNotInstalledOverride =
                string.Equals(Environment.GetEnvironmentVariable("OBL_ALLOW_SELFUPDATE_WHEN_NOT_INSTALLED"), "1", StringComparison.OrdinalIgnoreCase);
            // Both environment switches accept only the exact value "1" (case is ignored).
            var isLikelyVelopackApp = IsLikelyVelopackInstalledApp();
            if (!allowNotInstalledOverride && !isLikelyVelopackApp)
            {
                Logger.Log("Skipping launcher self-update (app not running from a Velopack install).");
                return false;
            }

            if (allowNotInstalledOverride && !isLikelyVelopackApp)
            {
                Logger.Log("Self-update override active: attempting Velopack update even though app is not installed.");
            }

            // Probe mode applies only to non-installed runs with both switches set. On an
            // installed app it is ignored and a real update is attempted.
            var probeOverride =
                string.Equals(Environment.GetEnvironmentVariable("OBL_ALLOW_FEED_PROBE"), "1", StringComparison.OrdinalIgnoreCase);
            if (allowNotInstalledOverride && probeOverride && !isLikelyVelopackApp)
            {
                // "Test-only" mode: verify that the feed returns data, without attempting to apply/restart.
                await ProbeFeedAsync(feedUrl);
                return false;
            }

            var mgr = new UpdateManager(feedUrl);

            var info = await mgr.CheckForUpdatesAsync();
            // Null means the feed has no newer release.
            if (info is null)
            {
                return false; // no updates available – caller decides what this means
            }

            await mgr.DownloadUpdatesAsync(info);
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
            return true;
        }
        catch (Exception ex) when (IsEnsureInstalledError(ex))
        {
            // Velopack can't update a portable / dev / non-installed run. This is not a launcher failure.
            // Common cause: you ran the exe from dist/ or via `dotnet run`.
            // What to do to test Velopack: run the *installed* build (from your built installer Setup.exe)
            // and then trigger an update; or set OBL_ALLOW_SELFUPDATE_WHEN_NOT_INSTALLED=1 to make it
            // try the update even if the app isn't installed.
            Logger.Log("Velopack update skipped: app is not installed (Velopack requires an installed app). To test self-update, run the installed build (Setup/Installer) and then trigger an update. Optional: set OBL_ALLOW_FEED_PROBE=1 to only verify feed reachability in dev runs.");
            return false;
        }
        catch (Exception ex)
        {
            // Every other failure is logged and reported as false; the exception never reaches the
            // caller.
            Logger.Log("Velopack update failed: " + ex);

            // If we got a 404, probe the feed and log which metadata files are reachable.
            try
            {
                // StatusCode is null when no response arrived, so only a real 404 triggers
                // probing.
                if (ex is HttpRequestException hre && hre.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    await ProbeFeedAsync(feedUrl);
                }
            }
            catch { /* ignore probe errors; the original error has been logged */ }

            return false;
        }
    }

    /// <summary>
    /// Matches on message text only. An exception without "not installed" in its message, or with a
    /// null message, goes to the general failure branch.
    /// </summary>
    private static bool IsEnsureInstalledError(Exception ex)
    {
        // Velopack throws a generic exception when the app is not running in a valid installed structure.
        return ex.Message?.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Diagnostic only: logs each candidate's status, stops at the first 200, and never throws.
    /// </summary>
    private static async Task ProbeFeedAsync(string feedUrl)
    {
        try
        {
            // Candidate feed metadata file names.
            var candidates = new[]
            {
                "releases.stable.json",
                "assets.stable.json",
                "RELEASES-stable",
                "releases.json",
                "assets.json",
                "RELEASES"
            };

            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var http = new HttpClient(handler);
            // A short timeout keeps the diagnostic from stalling the update path.
            http.Timeout = TimeSpan.FromSeconds(6);

            // Leaves exactly one trailing slash, e.g. "feed//" becomes "feed/".
            feedUrl = feedUrl.TrimEnd('/') + "/";

            foreach (var file in candidates)
            {
                var url = feedUrl + file;
                // Reads headers only; the body is never downloaded.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

                Logger.Log($"Velopack feed probe: {resp.StatusCode} {url}");

                if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return; // we found at least one valid metadata file, no need to continue probing
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Velopack feed probe failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Heuristic check. Any error counts as not installed, which skips self-update.
    /// </summary>
    private static bool IsLikelyVelopackInstalledApp()
    {
        try
        {
            // Velopack updates only apply to installed Velopack apps; running from dist or via `dotnet run` should skip.
            // Heuristic: an installed app has a "packages" folder next to or above the executable's folder.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exePath)) return false;

            var dir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrWhiteSpace(dir)) return false;

            if (Directory.Exists(Path.Combine(dir, "packages")))
                return true;

            // One level up is also checked, for layouts where the exe sits in a subfolder of the
            // install root.
            var parent = Directory.GetParent(dir);
            if (parent != null && Directory.Exists(Path.Combine(parent.FullName, "packages")))
                return true;

            return false;
        }
        catch
        {
            return false;
        }
    }
}
