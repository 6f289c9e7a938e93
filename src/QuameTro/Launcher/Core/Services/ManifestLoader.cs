/*
 * Fetches manifest JSON from a URL with the injected HttpClient and deserializes it into a
 * ManifestRoot.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuameTro.Launcher.Core.Models;

namespace QuameTro.Launcher.Core.Services
{
    public class ManifestLoader
    {
        private readonly HttpClient _httpClient;

        public ManifestLoader(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<ManifestRoot> LoadAsync(string manifestUrl, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
                throw new ArgumentException("Manifest URL must not be empty.", nameof(manifestUrl));

            // GetStringAsync throws on a non-success HTTP status, so only a successful response
            // body reaches the deserializer.
            var json = await _httpClient.GetStringAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            var manifest = JsonConvert.DeserializeObject<ManifestRoot>(json);
            // A JSON body of "null" deserializes to null and is turned into an
            // InvalidOperationException.
            return manifest ?? throw new InvalidOperationException("Manifest JSON could not be deserialized.");
        }
    }
}
