// Stand-in for the Columbus SNMP discovery library (not in the repo): printers on the network are devices
// this stand-in does not reach, so a discovery run finds none; it ends at once, or throws when cancelled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Columbus.Models;

namespace Columbus;

public class DeviceDiscoverer
{
    public async IAsyncEnumerable<NetworkDevice> GetNetworkDevices(SNMPSettings settings, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await Task.Yield();
        yield break;
    }
}
