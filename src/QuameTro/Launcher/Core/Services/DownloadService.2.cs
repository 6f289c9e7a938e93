using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuameTro.Launcher.Core.Services
{
    public class DownloadService
    {
        private readonly HttpClient _httpClient;

        public DownloadService(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new System.ArgumentNullException(nameof(httpClient));
            // Changes a process-wide setting on every construction; it has no effect on HttpClient
            // under .NET 8.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public async Task DownloadFileAsync(
            string url,
            string destinationPath,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
            // Data goes to a .tmp file first, so a partial download never replaces an existing
            // destination.
            var tempPath = destinationPath + ".tmp";

            using (var response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                var contentLength = response.Content.Headers.ContentLength;
                // This read ignores the token; only the later reads and writes can be cancelled.
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int read;

                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                        totalRead += read;

                        // Without a Content-Length header no progress is reported at all.
                        if (contentLength.HasValue && progress != null)
                        {
                            var percent = (double)totalRead / contentLength.Value * 100.0;
                            progress.Report(percent);
                        }
                    }
                }
            }

            // Delete then Move leaves a short gap with no destination file; File.Move with
            // overwrite would avoid it.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            // After a failure or cancellation the .tmp file is left in place, and the next attempt
            // overwrites it.
            File.Move(tempPath, destinationPath);
        }
    }
}
