// Stand-in for ManagedNativeWifi's BssNetworkPack (package not served here): one BSS network.
namespace ManagedNativeWifi;

public class BssNetworkPack
{
    public BssNetworkPack(NetworkIdentifier ssid, NetworkIdentifier bssid)
    {
        Ssid = ssid;
        Bssid = bssid;
    }

    public NetworkIdentifier Ssid { get; }

    public NetworkIdentifier Bssid { get; }
}
