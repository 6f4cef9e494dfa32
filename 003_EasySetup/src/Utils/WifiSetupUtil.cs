namespace EasySetup.Utils;

/// <summary>
/// Element names of the device identification information in the device's SOAP replies.
/// </summary>
public static class WifiSetupUtil
{
    /// <summary>
    /// SERIAL_NUMBER is 0 and the rest follow in declaration order, so reordering changes their
    /// values.
    /// </summary>
    public enum DEVICE_INFO_UTIL
    {
        SERIAL_NUMBER,
        HOST_NAME,
        MODEL_NAME,
        WIRELESS_IP_ADDRESS,
        WIFI_DIRECT_CONNECTION
    }

    /// <summary>
    /// These names include the kmdevinfo prefix, so matching on them works only when a reply uses
    /// exactly that prefix.
    /// </summary>
    public const string DEVINFO_INFORMATION = "kmdevinfo:information";
    public const string DEVINFO_UNIQUE_INFORMATION = "kmdevinfo:unique_information";
    public const string DEVINFO_SERIAL_NUMBER = "kmdevinfo:serial_number";
    public const string DEVINFO_HOST_NAME = "kmdevinfo:host_name";
    public const string DEVINFO_PRODUCT_NAME = "kmdevinfo:product_name";
    public const string DEVINFO_NAME = "kmdevinfo:name";
    public const string DEVINFO_NETWORK_SETTING_INFO = "kmdevinfo:network_setting_information";
    public const string DEVINFO_IPV4_WIRELESS = "kmdevinfo:ipv4_wireless";
    public const string DEVINFO_IP_ADDRESS = "kmdevinfo:ip_address";
    public const string DEVINFO_WIFIDIRECT_INFO = "kmdevinfo:wifi_direct_information";
    public const string DEVINFO_WIFIDIRECT_MODE = "kmdevinfo:wifi_direct_mode";
}
