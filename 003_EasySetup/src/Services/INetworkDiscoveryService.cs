using System.Collections.Generic;
using System.Threading;
using Columbus.Models;
using EasySetup.Models;

namespace EasySetup.Services;

public interface INetworkDiscoveryService
{
    /// <summary>
    /// The results come as an async sequence; ct is the way to stop it early.
    /// </summary>
    IAsyncEnumerable<Device> Discover(SNMPSettings settings, CancellationToken ct);
}
