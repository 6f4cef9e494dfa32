using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Downloads one file to a path, reporting progress after each block; the percentage is null
    /// when the server sends no length, and the last report of a complete download is 100.
    /// </summary>
    public class DownloadService : IDownloadService
    {
        /// <summary>
        /// 81,920 bytes is below the 85,000-byte large object heap threshold, so each buffer stays
        /// on the normal heap.
        /// </summary>
        private const int BufferSize = 81920;

        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;

        public event ProgressChangedHandler ProgressChanged;

        public DownloadService(string downloadUrl, string destinationFilePath)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
        }

        public async Task StartDownload(CancellationToken cancellationToken)
        {
            var client = await NetworkService.GetHttpClient(_downloadUrl);
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // rather than being held in memory first.
            using (var response = await client.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // Null when the server sends no Content-Length.
                var totalBytes = response.Content.Headers.ContentLength;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                {
                    var buffer = new byte[BufferSize];
                    long totalBytesRead = 0;
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        totalBytesRead += bytesRead;
                        // A block that reaches the full length is not reported here, so the only
                        // 100% report comes after Close; with no length, every block reports.
                        if (totalBytesRead != totalBytes)
                        {
                            TriggerProgressChanged(totalBytes, totalBytesRead);
                        }
                    }
                    // The file is closed before the last report, since its handler works on it.
                    fileStream.Close();
                    // With no length, the bytes read are passed as the total, so this report says
                    // 100. Example: 200,000 bytes read in full buffers report 40.96, 81.92, then
                    // 100.
                    TriggerProgressChanged(totalBytes ?? totalBytesRead, totalBytesRead);
                }
            }
        }

        private void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
        {
            double? progressPercentage = null;
            // A zero total, as for an empty body, gives a null percentage rather than a division
            // by zero.
            if (totalDownloadSize.HasValue && totalDownloadSize.Value > 0)
            {
                progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);
            }
            ProgressChanged?.Invoke(totalDownloadSize, totalBytesRead, progressPercentage);
        }
    }
}
