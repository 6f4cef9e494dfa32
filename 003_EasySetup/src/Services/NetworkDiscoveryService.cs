/*
 * Turns devices found by a Columbus DeviceDiscoverer into Device models and streams only those
 * whose model name matches a supported entry. Each enumeration of Discover first reloads the
 * supported-model list from the data service into a field. GetJalrovikDevice then searches that
 * field, so the lookup relies on that load having run. The token-only and parameterless overloads
 * fall back to SNMP settings with a "public" read community.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Columbus;
using Columbus.Models;
using EasySetup.Models;
using EasySetup.Utils;
using System.Linq;
using Dasync.Collections;

namespace EasySetup.Services
{
    /// <summary>
    /// This is the service that will discover network devices through the use of Columbus. 
    /// </summary>
    public class NetworkDiscoveryService : INetworkDiscoveryService
    {
        private readonly BaseDataService _dataService;
        /// <summary>
        /// Shared by every Discover call on this instance; each enumeration replaces it before any
        /// device is looked up.
        /// </summary>
        private List<Device> _supportedModels = new();
        public NetworkDiscoveryService(BaseDataService dataService)
        {
            _dataService = dataService;
        }

        /// <summary>
        /// Discovers all the network devices
        /// </summary>
        /// <returns>IAsyncEnumerable that yields Device objects</returns>
        public IAsyncEnumerable<Device> Discover(SNMPSettings settings, CancellationToken ct)
        {

            // The body runs when the sequence is enumerated, not when Discover is called, so the
            // model load and the network scan repeat for every enumeration.
            return new AsyncEnumerable<Device>(async yield =>
            {
                _supportedModels = await _dataService.RetrieveModels();
                var discoverer = new DeviceDiscoverer();
                await discoverer.GetNetworkDevices(settings, ct).ForEachAsync(async device =>
                {
                    var discoveredDevice = new Device
                    {
                        Address = IPAddressUtil.WrapIP(device.IPAddress, true),
                        HostName = device.HostName,
                        IsWifiSupported = device.IsWifiSupported,
                        IsNetwork = true,
                        Name = device.ModelName,
                        SerialNumber = device.SerialNumber,
                        SNMPVersion = settings.IsV1V2 ? "v1v2" : "v3"
                    };
                    // A device with no supported match is dropped rather than yielded without its
                    // image, series and type.
                    var realDeviceData = GetJalrovikDevice(discoveredDevice.Name);
                    if(realDeviceData != null)
                    {
                        discoveredDevice.Image = realDeviceData.Image;
                        discoveredDevice.Series = realDeviceData.Series;
                        discoveredDevice.Type = realDeviceData.Type;
                        await yield.ReturnAsync(discoveredDevice);
                    }
                });
            });
        }

        /// <summary>
        /// Discovers all the network devices
        /// </summary>
        /// <returns>IAsyncEnumerable that yields Device objects</returns>
        public IAsyncEnumerable<Device> Discover(CancellationToken ct)
        {
            var settings = new SNMPSettings
            {
                ReadCommunity = "public"
            };

            return Discover(settings, ct);
        }

        public IAsyncEnumerable<Device> Discover()
        {
            return Discover(CancellationToken.None);
        }

        private Device GetJalrovikDevice(string deviceName)
        {
            // Needs an exact, case-sensitive name match and IsEasySetupSupported set; if several
            // entries match, the first in list order wins.
            return 
                _supportedModels
                    .FirstOrDefault(model => model.Name == deviceName && model.IsEasySetupSupported);
        }
    }
}
