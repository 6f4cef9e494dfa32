// Stand-in for the Columbus SNMP discovery library (not in the repo): the printers on the network are the lines of
// the text file that COLUMBUS_DEVICES names, "<address>,<host name>,<model name>,<serial number>,<Wi-Fi: true|false>"
// (none when it is unset or the file is missing); a run throws when cancelled.
using System;
using System.Collections.Generic;
using System.IO;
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
        var file = Environment.GetEnvironmentVariable("COLUMBUS_DEVICES");
        foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>())
        {
            ct.ThrowIfCancellationRequested();
            var fields = line.Split(',');
            yield return new NetworkDevice { IPAddress = fields[0], HostName = fields[1], ModelName = fields[2], SerialNumber = fields[3], IsWifiSupported = bool.Parse(fields[4]) };
        }
    }
}
