using System.Net;
using System.Net.Sockets;

namespace EasySetup.Utils;

public static class IPAddressUtil
{
    /// <summary>
    /// Puts an IPv6 address in brackets so that it can stand before a port in a URL, e.g.
    /// "fe80::1%3" gives "[fe80::1%3]", or "[fe80::1]" without the scope when keepScopeId is false.
    /// IPv4 addresses and host names are returned as they are; an address already in brackets is
    /// not wrapped again.
    /// </summary>
    public static string WrapIP(string ip, bool keepScopeId)
    {
        if (string.IsNullOrEmpty(ip))
            return ip;
        var bare = ip.Trim('[', ']');
        if (!IPAddress.TryParse(bare, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6)
            return ip;
        if (!keepScopeId)
        {
            int scope = bare.IndexOf('%');
            if (scope >= 0)
                bare = bare[..scope];
        }
        return "[" + bare + "]";
    }
}
