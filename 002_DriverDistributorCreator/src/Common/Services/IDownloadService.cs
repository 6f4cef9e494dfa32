using System.Threading;
using System.Threading.Tasks;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// totalFileSize is null when the length is unknown; the percentage is rounded to two decimals.
    /// </summary>
    public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

    public interface IDownloadService
    {
        event ProgressChangedHandler ProgressChanged;

        Task StartDownload(CancellationToken cancellationToken);
    }
}
