/*
 * Shared HTTP plumbing for the JSON API clients. Subclasses call GetAsync or PostAsync with a path
 * relative to the configured base URL. Each call checks the scheme, optionally attaches the stored
 * bearer token, sends with up to three attempts, turns non-success statuses into exceptions and
 * deserializes the body with Newtonsoft.Json. Base URL and token are read from
 * SettingsManager.Current on every call, so changed settings apply to the next request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;

using QuameTro.Launcher.Core.Settings;

using QuameTro.Launcher.Core.Utils;

namespace QuameTro.Launcher.Core.Api
{
    public abstract class ApiClientBase
    {
        /// <summary>
        /// Created once and reused by every subclass instance, so its 15-second timeout and JSON
        /// Accept header hold for all requests. Per-call headers belong on the HttpRequestMessage,
        /// not here.
        /// </summary>
        protected static readonly HttpClient Http;

        static ApiClientBase()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            Http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        protected string BaseUrl => SettingsManager.Current.ApiBaseUrl.TrimEnd('/') + "/";

        private void EnsureHttps()
        {
            var baseUrl = BaseUrl;

            // Erlaubt http NUR bei lokalen Tests/Debug
            if (baseUrl.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)
                || baseUrl.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // http für andere Server blockieren
            if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log("Unsichere API-URL erkannt: " + baseUrl);
                throw new InvalidOperationException("Unsichere Verbindung! Die API muss über HTTPS laufen.");
            }
        }

        /// <summary>
        /// Adds a Bearer header only when the caller asks for auth and a non-empty token is stored.
        /// Otherwise the request goes out without Authorization, and the server's answer decides
        /// the outcome.
        /// </summary>
        private void AttachAuth(HttpRequestMessage req, bool auth)
        {
            if (!auth) return;

            var token = SettingsManager.Current.AuthToken;
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        protected async Task<T?> GetAsync<T>(string relativeUrl, bool auth = false)
        {
            EnsureHttps();

            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + relativeUrl);
            AttachAuth(req, auth);

            using var res = await SafeSendAsync(req);

            await EnsureSuccessWithLogging(res, relativeUrl);
            return Deserialize<T>(await res.Content.ReadAsStringAsync(), relativeUrl);
        }

        protected async Task<T?> PostAsync<T>(string relativeUrl, object payload, bool auth = false)
        {
            EnsureHttps();

            var json = JsonConvert.SerializeObject(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + relativeUrl)
            {
                Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
            };

            AttachAuth(req, auth);

            using var res = await SafeSendAsync(req);

            await EnsureSuccessWithLogging(res, relativeUrl);
            return Deserialize<T>(await res.Content.ReadAsStringAsync(), relativeUrl);
        }

        /// <summary>
        /// Retries only timeouts (TaskCanceledException from the 15-second limit) and network
        /// errors, waiting 500 ms and then 1000 ms between the three attempts. HTTP error statuses
        /// are returned, not retried. The body is read once up front because a sent
        /// HttpRequestMessage cannot be sent again, so attempts two and three use fresh copies
        /// built from it.
        /// </summary>
        private static async Task<HttpResponseMessage> SafeSendAsync(HttpRequestMessage req)
        {
            int attempt = 1;
            const int maxAttempts = 3;
            var body = req.Content != null ? await req.Content.ReadAsStringAsync() : null;
            while (attempt <= maxAttempts)
            {
                try
                {
                    return await Http.SendAsync(attempt == 1 ? req : CopyRequest(req, body));
                }
                catch (TaskCanceledException ex)
                {
                    Logger.Log($"Timeout bei API-Request (Versuch {attempt}): {ex.Message}");
                    if (attempt == maxAttempts)
                        throw new Exception("Server nicht erreichbar (Timeout).");
                }
                catch (HttpRequestException ex)
                {
                    Logger.Log($"Netzwerkfehler bei API-Request (Versuch {attempt}): {ex.Message}");
                    if (attempt == maxAttempts)
                        throw new Exception("Keine Verbindung zum Server möglich.");
                }

                // kleine Pause vor dem nächsten Versuch
                await Task.Delay(500 * attempt);
                attempt++;
            }

            // Sollte nie erreicht werden, nur damit der Compiler zufrieden ist
            throw new Exception("Unbekannter Fehler beim API-Request.");
        }

        /// <summary>
        /// Copies method, URI and request headers, including Authorization, and rebuilds the body
        /// as UTF-8 JSON. A null body leaves the copy without content, as for GetAsync.
        /// </summary>
        private static HttpRequestMessage CopyRequest(HttpRequestMessage req, string? body)
        {
            var copy = new HttpRequestMessage(req.Method, req.RequestUri);
            foreach (var header in req.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (body != null)
                copy.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            return copy;
        }

        private static async Task EnsureSuccessWithLogging(HttpResponseMessage res, string endpoint)
        {
            if (res.IsSuccessStatusCode)
                return;

            // The error body is logged here because the caller only receives a generic message
            // carrying the numeric status.
            var body = await res.Content.ReadAsStringAsync();
            Logger.Log($"API-Fehler {endpoint}: {(int)res.StatusCode} {res.ReasonPhrase} | Body: {body}");
            throw new Exception($"Serverfehler ({(int)res.StatusCode}). Bitte später erneut versuchen.");
        }

        private static T? Deserialize<T>(string json, string endpoint)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                // Only the response length is logged, not its text.
                Logger.Log($"JSON-Deserialisierungsfehler bei {endpoint}: {ex.Message} | Länge: {json?.Length ?? 0}");
                throw new Exception("Fehler bei der Auswertung der Serverantwort.");
            }
        }
    }
}
