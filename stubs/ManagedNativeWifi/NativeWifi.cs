// Stand-in for ManagedNativeWifi's NativeWifi (package not served here). Wi-Fi adapters are a device that this
// stand-in does not reach: a scan finds no interface and the BSS list is empty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ManagedNativeWifi;

public static class NativeWifi
{
    public static Task<IEnumerable<Guid>> ScanNetworksAsync(TimeSpan timeout)
    {
        if (timeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        return Task.FromResult(Enumerable.Empty<Guid>());
    }

    public static IEnumerable<BssNetworkPack> EnumerateBssNetworks() => Enumerable.Empty<BssNetworkPack>();
}
