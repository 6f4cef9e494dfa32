// Stand-in for the Columbus SNMP discovery library (not in the repo): the SNMP settings of a discovery run.
namespace Columbus.Models;

public class SNMPSettings
{
    /// <summary>"v1v2" for SNMP v1/v2c with ReadCommunity; anything else is v3 with Username.</summary>
    public string Version { get; set; } = "v1v2";

    public bool IsV1V2 => Version == "v1v2";

    public string ReadCommunity { get; set; } = "public";

    // No user name until one is set: the settings dialog checks a user name only once it changes.
    public string Username { get; set; }

    public bool IsAuthenticationEnabled { get; set; }

    public string AuthenticationPassword { get; set; } = string.Empty;

    public bool IsPrivacyEnabled { get; set; }

    public string PrivacyPassword { get; set; } = string.Empty;

    public string Hash { get; set; } = "md5";

    public string Encryption { get; set; } = "des";

    public int Timeout { get; set; }
}
