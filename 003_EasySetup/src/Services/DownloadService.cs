using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EasySetup.Services;

/// <summary>
/// Downloads one URL to a file.
/// </summary>
public class DownloadService
{
    private readonly string _url;
    private readonly string _filePath;
    private readonly HttpClientHandler _handler;

    public DownloadService(string url, string filePath, HttpClientHandler handler)
    {
        _url = url;
        _filePath = filePath;
        _handler = handler;
    }

    public async Task StartDownload(CancellationToken ct)
    {
        using var client = new HttpClient(_handler, false);
        using var response = await client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = new FileStream(_filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(target, ct);
    }
}
