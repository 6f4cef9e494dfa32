using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EasySetup.Services;

public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

/// <summary>
/// Downloads one URL to a file, reporting progress after each block; the percentage is null when
/// the server sends no length, and the last report of a complete download is 100.
/// </summary>
public class DownloadService
{
    private const int BufferSize = 81920;

    private readonly string _url;
    private readonly string _filePath;
    private readonly HttpClientHandler _handler;

    public event ProgressChangedHandler ProgressChanged;

    public DownloadService(string url, string filePath, HttpClientHandler handler)
    {
        _url = url;
        _filePath = filePath;
        _handler = handler;
    }

    public async Task StartDownload(CancellationToken ct)
    {
        // The handler is shared (NetworkService caches it), so the client must not dispose it.
        using var client = new HttpClient(_handler, false);
        using var response = await client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync(ct);
        long totalBytesRead = 0;
        await using (var target = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
        {
            var buffer = new byte[BufferSize];
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalBytesRead += bytesRead;
                if (totalBytesRead != totalBytes)
                {
                    TriggerProgressChanged(totalBytes, totalBytesRead);
                }
            }
        }
        // The file is closed before the last report, since its handler works on it.
        TriggerProgressChanged(totalBytes ?? totalBytesRead, totalBytesRead);
    }

    private void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
    {
        double? progressPercentage = null;
        if (totalDownloadSize.HasValue && totalDownloadSize.Value > 0)
        {
            progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);
        }
        ProgressChanged?.Invoke(totalDownloadSize, totalBytesRead, progressPercentage);
    }
}
