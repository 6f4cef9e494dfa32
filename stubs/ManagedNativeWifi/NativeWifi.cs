// Stand-in for ManagedNativeWifi's NativeWifi (package not served here). Wi-Fi adapters are a device that this
// stand-in does not reach: a scan finds no interface. The BSS networks around the PC are the lines of the text file
// that MANAGEDNATIVEWIFI_NETWORKS names, "<SSID>,<BSSID>" (none when it is unset or the file is missing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ManagedNativeWifi;

public static class NativeWifi
{
    public static Task<IEnumerable<Guid>> ScanNetworksAsync(TimeSpan timeout)
    {
        return Task.FromResult(Enumerable.Empty<Guid>());
    }

    public static IEnumerable<BssNetworkPack> EnumerateBssNetworks()
    {
        var file = Environment.GetEnvironmentVariable("MANAGEDNATIVEWIFI_NETWORKS");
        // The BSSID holds no comma; the SSID may.
        return (File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>())
            .Select(line => new BssNetworkPack(new NetworkIdentifier(line[..line.LastIndexOf(',')]), new NetworkIdentifier(line[(line.LastIndexOf(',') + 1)..])));
    }
}
