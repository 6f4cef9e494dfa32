using System.Collections.Generic;
using System.Threading;
using EasySetup.Models;

namespace EasySetup.Services;

public interface IWifiDirectDiscoveryService
{
    /// <summary>
    /// Takes no settings, unlike INetworkDiscoveryService.Discover; only ct stops the sequence.
    /// </summary>
    IAsyncEnumerable<Device> Discover(CancellationToken ct);
}
