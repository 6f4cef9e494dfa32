using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DriverDistributor.Common.Services;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class DownloadServiceTests
    {
        [Fact]
        public async Task DownloadsThePackageAndEndsAtOneHundredPercent()
        {
            // Port 0 lets the OS pick a free port. It is read and then released so that
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // 300 000 bytes; the byte cast wraps every 256, so an offset error shows in the
            // comparison.
            var payload = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serving = Task.Run(async () =>
            {
                // NetworkService may first check that the address answers (unless an earlier test
                // left it a handler), then the download asks.
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // A known length lets the service compute a percentage.
                    context.Response.ContentLength64 = payload.Length;
                    await context.Response.OutputStream.WriteAsync(payload, 0, payload.Length);
                    context.Response.Close();
                }
            });

            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            var reports = new List<double?>();
            try
            {
                var service = new DownloadService($"http://127.0.0.1:{port}/components/S1/kx.zip", target);
                service.ProgressChanged += (total, downloaded, percentage) => reports.Add(percentage);

                // A hang fails the test after 20 s instead of blocking the run.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    await service.StartDownload(timeout.Token);
                }

                Assert.Equal(payload, File.ReadAllBytes(target));
                Assert.Equal(100, reports.Last());
                // 100 must be reported exactly once, and last.
                Assert.Single(reports, r => r == 100);
            }
            finally
            {
                // Stopping the listener also ends the serving loop, because GetContextAsync then
                // fails.
                listener.Stop();
                File.Delete(target);
            }
        }
    }
}
