// Stand-in for ManagedNativeWifi's NetworkIdentifier (package not served here): an SSID or BSSID as the text the
// package gives for it.
namespace ManagedNativeWifi;

public class NetworkIdentifier
{
    private readonly string _rawString;

    public NetworkIdentifier(string rawString)
    {
        _rawString = rawString;
    }

    public override string ToString() => _rawString;
}
