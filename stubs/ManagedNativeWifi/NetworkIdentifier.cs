// Stand-in for ManagedNativeWifi's NetworkIdentifier (package not served here): an SSID or BSSID as bytes
// and as the text the package gives for it.
using System;

namespace ManagedNativeWifi;

public class NetworkIdentifier
{
    private readonly byte[] _rawBytes;
    private readonly string _rawString;

    public NetworkIdentifier(byte[] rawBytes, string rawString)
    {
        _rawBytes = rawBytes ?? throw new ArgumentNullException(nameof(rawBytes));
        _rawString = rawString;
    }

    public byte[] ToBytes() => (byte[])_rawBytes.Clone();

    public override string ToString() => _rawString;
}
