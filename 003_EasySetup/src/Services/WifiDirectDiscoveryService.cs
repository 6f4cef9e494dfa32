/*
 * Finds Wi-Fi Direct devices by scanning nearby wireless networks and matching each SSID prefix
 * against the supported model list from the data service. Each enumeration reloads that list, runs
 * a ten-second native scan, then walks the BSS networks. It yields only matches to easy-setup
 * models, copying their image, series and type. Scan errors are logged and end the sequence.
 */
using Dasync.Collections;
using EasySetup.Models;
using ManagedNativeWifi;
using Serilog;

namespace EasySetup.Services
{
    public class WifiDirectDiscoveryService : IWifiDirectDiscoveryService
    {
        private readonly BaseDataService _dataService;
        private List<Device> _supportedModels = new();

        public WifiDirectDiscoveryService(BaseDataService dataService)
        {
            _dataService = dataService;
        }

        public IAsyncEnumerable<Device> Discover(CancellationToken ct)
        {
            Log.Information("WifiDirectDiscoveryService :: Scanning network for Wi-Fi direct devices");

            return new AsyncEnumerable<Device>(async yield =>
            {
                // Cancellation is checked before the model load and after the scan, not inside the
                // per-network loop.
                if (ct.IsCancellationRequested)
                {
                    yield.Break();
                }

                // The model list is reloaded on every enumeration and replaces the list that
                // GetJalrovikDevice reads.
                _supportedModels = await _dataService.RetrieveModels();

                try
                {
                    await NativeWifi.ScanNetworksAsync(TimeSpan.FromSeconds(10));

                    if (ct.IsCancellationRequested)
                    {
                        yield.Break();
                    }

                    var networks = NativeWifi.EnumerateBssNetworks();

                    foreach (var network in networks)
                    {
                        // Address holds the SSID text and MacAddress the BSSID.
                        Device discoveredDevice = new Device()
                        {
                            Address = network.Ssid.ToString(),
                            IsWifiSupported = true,
                            Name = GetNameFromSSID(network.Ssid.ToString()),
                            MacAddress = network.Bssid.ToString(),
                            IsNetwork = true
                        };

                        // Networks with no matching supported model are skipped without logging.
                        var realDeviceData = GetJalrovikDevice(discoveredDevice.Name);

                        if (realDeviceData != null)
                        {
                            discoveredDevice.Image = realDeviceData.Image;
                            discoveredDevice.Series = realDeviceData.Series;
                            discoveredDevice.Type = realDeviceData.Type;

                            await yield.ReturnAsync(discoveredDevice);
                        }                        
                    }
                }
                catch (Exception ex)
                {
                    // The sequence ends here, and devices already yielded stay with the caller.
                    Log.Error("Error in NativeWifi ScanNetworksAsync: " + ex.Message);
                    yield.Break();
                }
            });
        }

        public IAsyncEnumerable<Device> Discover()
        {
            return Discover(CancellationToken.None);
        }

        private Device? GetJalrovikDevice(string deviceName)
        {
            // A match needs an exact, case-sensitive name and IsEasySetupSupported set; the first
            // such model wins.
            return _supportedModels.FirstOrDefault(model => model.Name == deviceName && model.IsEasySetupSupported);
        }

        private string GetNameFromSSID(string ssid)
        {
            // Example: "ModelX_1A2B" gives "ModelX"; an SSID without an underscore is returned
            // whole.
            return ssid.Split("_").FirstOrDefault();
        }
    }
}
