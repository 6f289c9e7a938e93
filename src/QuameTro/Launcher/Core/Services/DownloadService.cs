/*
 * Streams an HTTP download into a sibling ".tmp" file, reporting percent progress when the server
 * sends a length, then moves the finished file over the destination. Callers supply and own the
 * HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuameTro.Launcher.Core.Services;

public class DownloadService
{
    private readonly HttpClient _httpClient;

    public DownloadService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new System.ArgumentNullException(nameof(httpClient));
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    public async Task DownloadFileAsync(string url, string destinationPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // A bare file name has no directory part, so "." keeps CreateDirectory valid.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        var tempPath = destinationPath + ".tmp";

        // ResponseHeadersRead returns once headers arrive, so the body is copied in chunks rather
        // than buffered whole in memory.
        using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength;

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

                    // Without Content-Length no percentage can be computed, so progress stays
                    // silent. Example: 40,960 of 163,840 bytes reports 25.
                    if (contentLength.HasValue && progress != null)
                    {
                        var percent = (double)totalRead / contentLength.Value * 100.0;
                        progress.Report(percent);
                    }
                }
            }
        }

        // Reached only after a complete copy, since a failure or cancellation above throws first.
        // File.Move without overwrite fails on an existing target, hence the delete.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(tempPath, destinationPath);
    }
}
