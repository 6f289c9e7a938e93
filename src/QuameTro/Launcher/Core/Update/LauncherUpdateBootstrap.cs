/*
 * Decides at startup whether to apply a launcher update and picks the feed URL for it. RunAsync
 * asks UpdateService for the update state and goes ahead only for a required update, or an
 * available one with AutoUpdate on. It then builds a feed URL with a runtime subfolder and falls
 * back to the bare feed when a probe reports 404. It hands the chosen URL to
 * VelopackLauncherUpdater, and any exception yields false.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using QuameTro.Launcher.Core.Settings;
using QuameTro.Launcher.Core.Utils;
using QuameTro.Launcher.Core.Services;

namespace QuameTro.Launcher.Core.Update;

public static class LauncherUpdateBootstrap
{
    public static async Task<bool> RunAsync()
    {
        try
        {
            var settings = SettingsManager.Current;
            settings.NormalizeUrls();

            var updateSvc = new UpdateService();
            var result = await updateSvc.CheckAsync();

            if (!result.LauncherUpdateAvailable)
                return false;

            // An available update goes ahead if it is required, or if it is optional and
            // AutoUpdate is on.
            if (!result.LauncherUpdateRequired && !settings.AutoUpdate)
            {
                Logger.Log("Launcher update available (not required). AutoUpdate disabled.");
                return false;
            }

            var baseFeed = updateSvc.LastVersionInfo?.LauncherFeedUrl;
            if (string.IsNullOrWhiteSpace(baseFeed))
            {
                Logger.Log("Launcher update required but launcher_feed_url is missing.");
                return false;
            }

            // The trailing slash is removed so both candidates get exactly one slash. For example,
            // a feed ending in "/" plus runtime id R becomes feed + "/R/".
            baseFeed = baseFeed.TrimEnd('/');

            // Primary: runtime subfolder
            var runtimeId = RuntimeId.GetVelopackRuntimeId();

            // Primary feed (with runtime subfolder)
            var runtimeFeedUrl = baseFeed + "/" + runtimeId + "/";
            // Fallback feed (without runtime subfolder)
            var baseFeedUrl = baseFeed + "/";

            Logger.Log("Velopack feed candidate (runtime) = " + runtimeFeedUrl);
            Logger.Log("Velopack feed candidate (base)    = " + baseFeedUrl);

            // If runtime feed looks missing (404), fall back to base feed
            if (await UrlLooksMissingAsync(runtimeFeedUrl))
            {
                Logger.Log($"Velopack feed not found at '{runtimeFeedUrl}', falling back to '{baseFeedUrl}'.");
                return await VelopackLauncherUpdater.ApplyRequiredUpdateAndRestartAsync(baseFeedUrl);
            }

            return await VelopackLauncherUpdater.ApplyRequiredUpdateAndRestartAsync(runtimeFeedUrl);
        }
        catch (Exception ex)
        {
            Logger.Log("LauncherUpdateBootstrap error: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Returns true only for a 404 from HEAD, or a 404 from the GET retried after a 405. Other
    /// statuses, the 6-second timeout and network exceptions all return false. Each call builds and
    /// disposes its own handler and client.
    /// </summary>
    private static async Task<bool> UrlLooksMissingAsync(string url)
    {
        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };

            using var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(6);

            // HEAD ist am besten, manche Server können aber kein HEAD → dann GET
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await http.SendAsync(req);

            if (resp.StatusCode == HttpStatusCode.NotFound)
                return true;

            // falls HEAD nicht supported ist (405), nochmal GET versuchen (nur headers)
            if (resp.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                using var getReq = new HttpRequestMessage(HttpMethod.Get, url);
                // ResponseHeadersRead returns once the headers arrive, so only the status code is
                // examined and the body is never read.
                using var getResp = await http.SendAsync(getReq, HttpCompletionOption.ResponseHeadersRead);
                return getResp.StatusCode == HttpStatusCode.NotFound;
            }

            return false;
        }
        catch
        {
            // Netzwerkproblem = nicht sofort "fehlt" -> wir lassen Velopack das erneut versuchen
            return false;
        }
    }
}
