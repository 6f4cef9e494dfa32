/*
 * Drives Wi-Fi setup of a networked device from a Windows PC. It talks to the device over SOAP:
 * request text comes from SoapRequest, PostSOAPRequestAsync posts it through one shared
 * HttpClient, and GetValuesFromSoapResponse selects response nodes by XPath against a fixed prefix
 * table. It also reads and changes the PC's own wireless state through the ManagedNativeWifi
 * wrapper, WLAN profile XML and netsh. Steps pass results through instance state rather than
 * return values. Url and Url_device_setting (built by WakeUpDeviceAsync) come first, then the
 * login token, the enumeration handle and the saved PC profile that later calls read.
 */
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Models.Wifisetup;
using EasySetup.Models.Wifisetup.Wlan;
using EasySetup.Models.Wsdl;
using AuthenticationAuthorizationService = EasySetup.Models.Wsdl.AuthenticationAuthorizationService;
using EasySetup.Services.Contracts;
using EasySetup.Utils;
using ManagedNativeWifi;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using DEVCTRL_AUTHENTICATION_TYPE = EasySetup.Models.Wsdl.AUTHENTICATION_TYPE;

namespace EasySetup.Services
{
    /// <summary>
    /// Keeps one setup session's state in its fields, so every call on an instance sees the values
    /// left by earlier calls; one instance should follow one device through the setup steps.
    /// </summary>
    public class WifiSettingService : IWifiSettingService
    {
        #region Instance of Classes
        /// <summary>
        /// Assigned once by ValidateServerCertificates during construction and then used for every
        /// SOAP post; PostSOAPRequestAsync dereferences it without a null check.
        /// </summary>
        private HttpClient? _httpClient;
        /// <summary>
        /// Backing list for AccessPoints, created on first read and refilled by
        /// ParseWiFiInformation.
        /// </summary>
        private List<AccessPoint>? _accessPoints;
        private AccessPoint? _currentAccessPoint;
        /// <summary>
        /// The certificate callback is attached to this handler before the HttpClient is built
        /// around it.
        /// </summary>
        private HttpClientHandler _clientHandler = new HttpClientHandler();
        /// <summary>
        /// Filled by LoginDeviceViaManualInput when the login result is SUCCESS. Its token string
        /// is passed into the SoapRequest of each setting and control request that needs
        /// authentication. Before a successful login those requests carry whatever a new entry
        /// holds.
        /// </summary>
        private AuthenticationAuthorizationService.USERTOKEN_ENTRY _userToken = new();
        /// <summary>
        /// Overwritten for each interface by both PC scans, so after a scan it holds the values of
        /// the last interface looked at.
        /// </summary>
        private WlanConnectionAttributes _currentNetwork;
        #endregion

        #region Private Properties
        /// <summary>
        /// Shared buffer for both the device scan and the PC scan; each scan clears it first and
        /// then turns it into _allAPDetailsArray.
        /// </summary>
        private List<WIFI_ACCESS_POINT_INFORMATION_ENTRY> _wifiAPDetailsList = new();
        /// <summary>
        /// Scratch entry; each loop pass assigns a new instance before filling it, so the entries
        /// added to the list are distinct objects.
        /// </summary>
        private WIFI_ACCESS_POINT_INFORMATION_ENTRY? _wifiAPDetails;
        /// <summary>
        /// Starts as a new object so RequestWifiAPEnum can write result and enumeration without a
        /// null check. The enumeration handle stored here is read later by
        /// DiscoverAccessPointsViaDevice and DestroyWifiAPEnum.
        /// </summary>
        private create_wifi_access_point_enumerationResponse? _enumResponse = new();
        /// <summary>
        /// Array copy of the freshly built list that is handed to ParseWiFiInformation.
        /// </summary>
        private WIFI_ACCESS_POINT_INFORMATION_ENTRY[]? _allAPDetailsArray;
        /// <summary>
        /// Written by InitLoginProcedures and read right after by LoginDevice, so the two must run
        /// in that order.
        /// </summary>
        private AuthenticationAuthorizationService.login_systemRequest? _loginRequest;
        /// <summary>
        /// Holds the result of the last login response node; LoginDeviceViaManualInput returns its
        /// result field.
        /// </summary>
        private AuthenticationAuthorizationService.login_systemResponse? _loginResponse;
        /// <summary>
        /// Recreated at the start of each device scan; its result drives the polling loop in
        /// DiscoverAccessPointsViaDevice.
        /// </summary>
        private get_wifi_access_point_informationResponse? _wifiResponse;
        private check_wifi_access_point_link_statusResponse? _checkWifiAPLinkStatusResponse;
        /// <summary>
        /// Last known wireless LAN mode of the device. It starts as OFF, and GetWifiStatus returns
        /// it unchanged when the device gives no answer.
        /// </summary>
        private AuthenticationAuthorizationService.ON_OFF_TYPE _wifiCurrentStatus = AuthenticationAuthorizationService.ON_OFF_TYPE.OFF;
        private get_network_settingResponse? _getNWRes;
        /// <summary>
        /// XML namespace prefix passed to every SoapRequest and AddParam call in this class.
        /// </summary>
        private const string Prefix = "ns1";
        /// <summary>
        /// Shared by the polling loops in RestartNetwork and WakeUpDeviceAsync. Each loop resets it
        /// to INVALID_VALUE_ERROR before it starts and leaves the last poll's result in it.
        /// </summary>
        public AuthenticationAuthorizationService.RESULT_CODE_TYPE IsRestartNetworkDone = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;
        /// <summary>
        /// Keeps the result of the restart_network request; RestartNetwork's return value comes
        /// from the later polling instead.
        /// </summary>
        private restart_networkResponse? _restartResponse;
        #endregion
        #region Public Properties
        /// <summary>
        /// Never returns null: the list is created on first access. ParseWiFiInformation clears and
        /// refills the same list, so references held by callers see the new content.
        /// </summary>
        public List<AccessPoint> AccessPoints
        {
            get
            {
                _accessPoints ??= new List<AccessPoint>();
                return _accessPoints;
            }
        }
        /// <summary>
        /// Reading it after it was set to null (UnregisterWifiSetup does that) yields a new empty
        /// AccessPoint, not null.
        /// </summary>
        public AccessPoint CurrentAccessPoint
        {
            get
            {
                _currentAccessPoint ??= new AccessPoint();
                return _currentAccessPoint;
            }
            set
            {
                _currentAccessPoint = value;
            }
        }
        /// <summary>
        /// CheckWifiAPLinkStatus reads id from this response, so it must be set before that method
        /// runs.
        /// </summary>
        public connect_wifi_access_pointResponse? ConnectWifiApResponse { get; set; }
        /// <summary>
        /// Host part of both endpoint URLs built in WakeUpDeviceAsync.
        /// </summary>
        public string? DeviceIPAddress { get; set; }
        public string? DeviceHostName { get; set; }
        public string? DeviceSerialNumber { get; set; }
        /// <summary>
        /// Sent as the password of the fixed user "Admin" in LoginDeviceViaManualInput, after
        /// PasswordEncrypt has transformed it.
        /// </summary>
        public string? DeviceDefaultPassword { get; set; }
        /// <summary>
        /// Endpoint for authentication requests; device identification requests are also posted
        /// here.
        /// </summary>
        public string? Url { get; set; }
        /// <summary>
        /// Endpoint for the device setting and device control requests, including Wi-Fi enumeration
        /// and the direct Wi-Fi calls.
        /// </summary>
        public  string? Url_device_setting { get; set; }
        /// <summary>
        /// Set by RetrieveWifiDirectIPAddress when it is called with false.
        /// </summary>
        public string? DHCPServer { get; set; }
        /// <summary>
        /// SSID of the network the PC was on. It selects the access point in
        /// AutomaticWifiSetupViaPCWifiAP, names the profile SaveCurrentWifiProfile looks for, and
        /// is the SSID reconnected on revert.
        /// </summary>
        public string CurrentSSIDFromPC { get; set; }
        /// <summary>
        /// Profile XML saved by SaveCurrentWifiProfile. GetCurrentWifiPSK reads the key from it,
        /// and the revert methods write it back to the PC.
        /// </summary>
        public string CurrentSSIDProfileFromPC { get; set; }
        public bool WifiAPConnectionLinkStatus { get; set; }
        /// <summary>
        /// Filled by RetrieveWifiDirectIPAddress(true). RevertWifiDirectSettings does nothing while
        /// it is empty, and GetProposalSettingFromDevice only reverts when it is set.
        /// </summary>
        public string DeviceWifiDirectIPAddress { get; set; }
        /// <summary>
        /// Excluded from the PC's access point list, compared in CheckIfStillConnectedToWifiDirect,
        /// and used as the profile name netsh deletes.
        /// </summary>
        public string DeviceWifiDirectSSID { get; set; }
        public string DeviceWifiDirectPassword { get; set; }
        #endregion
        #region Instance of Utilities
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Parsed from netsh output by ProcessEnableDisableWifi and used by RestartPCWifi to
        /// disable and re-enable the adapter.
        /// </summary>
        private string _networkInterfaceName;
        #endregion
        /// <summary>
        /// Building the HttpClient here means any SOAP method can be called straight after
        /// construction, once the URLs are set.
        /// </summary>
        public WifiSettingService(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
            // Must run before any post, because PostSOAPRequestAsync uses _httpClient without a
            // null check.
            ValidateServerCertificates();
        }

        #region --> SETUP PROCEDURES <--

        /// <summary>
        /// Posts get_authentication_status to Url and returns the authentication_method of the
        /// first response node whose result parses to SUCCESS. A failed post gives an empty node
        /// list, so no answer, no SUCCESS node, or an unparsable answer all end in
        /// LOCAL_AUTHENTICATION.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.AUTHENTICATION_TYPE> GetAuthenticationMethodFromDevice()
        {
            var getAuthMethodPostSOAPResult = await PostSOAPRequestAsync(Url, GetAuthenticationStatus()).ConfigureAwait(true);
            var getAuthStatusNodeList = GetValuesFromSoapResponse(getAuthMethodPostSOAPResult, "//kmauth:get_authentication_statusResponse");
            foreach (XmlNode xn in getAuthStatusNodeList)
            {
                if (ConvertStringToResultEnum(xn["kmauth:result"].InnerText).Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS))
                {
                    // ConvertStringToAuthTypeEnum yields the enum's default value for text that
                    // names no member.
                    return ConvertStringToAuthTypeEnum(xn["kmauth:authentication_method"].InnerText);
                }
            }
            return AuthenticationAuthorizationService.AUTHENTICATION_TYPE.LOCAL_AUTHENTICATION;
        }
        /// <summary>
        /// Posts get_device_identification_information to Url and walks the first successful
        /// response node down a path of WifiSetupUtil element names chosen by devInfo. Any
        /// exception, such as a missing element along the path, is logged and gives null. No
        /// SUCCESS node also gives null.
        /// </summary>
        public async Task<string?> GetDeviceIdentificationInfo(WifiSetupUtil.DEVICE_INFO_UTIL devInfo)
        {
            try
            {
                var getSerialNumPostSOAPResult = await PostSOAPRequestAsync(Url, InitDeviceIdentificationInformation());
                var getSerialNumNodeList = GetValuesFromSoapResponse(getSerialNumPostSOAPResult, "//kmdevinfo:get_device_identification_informationResponse");
                foreach (XmlNode xn in getSerialNumNodeList)
                {
                    if (ConvertStringToResultEnum(xn["kmdevinfo:result"].InnerText).Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS))
                        switch (devInfo)
                        {
                            case WifiSetupUtil.DEVICE_INFO_UTIL.SERIAL_NUMBER:
                                return xn[WifiSetupUtil.DEVINFO_INFORMATION][WifiSetupUtil.DEVINFO_UNIQUE_INFORMATION][WifiSetupUtil.DEVINFO_SERIAL_NUMBER].InnerText;
                            case WifiSetupUtil.DEVICE_INFO_UTIL.HOST_NAME:
                                return xn[WifiSetupUtil.DEVINFO_INFORMATION][WifiSetupUtil.DEVINFO_UNIQUE_INFORMATION][WifiSetupUtil.DEVINFO_HOST_NAME].InnerText;
                            case WifiSetupUtil.DEVICE_INFO_UTIL.MODEL_NAME:
                                return xn[WifiSetupUtil.DEVINFO_INFORMATION][WifiSetupUtil.DEVINFO_PRODUCT_NAME][WifiSetupUtil.DEVINFO_NAME].InnerText;
                            case WifiSetupUtil.DEVICE_INFO_UTIL.WIRELESS_IP_ADDRESS:
                                // The wireless IP and Wi-Fi Direct mode lie one level deeper,
                                // under the network setting information, than the serial number
                                // and host name.
                                return xn[WifiSetupUtil.DEVINFO_INFORMATION][WifiSetupUtil.DEVINFO_UNIQUE_INFORMATION][WifiSetupUtil.DEVINFO_NETWORK_SETTING_INFO][WifiSetupUtil.DEVINFO_IPV4_WIRELESS][WifiSetupUtil.DEVINFO_IP_ADDRESS].InnerText;
                            case WifiSetupUtil.DEVICE_INFO_UTIL.WIFI_DIRECT_CONNECTION:
                                return xn[WifiSetupUtil.DEVINFO_INFORMATION][WifiSetupUtil.DEVINFO_UNIQUE_INFORMATION][WifiSetupUtil.DEVINFO_NETWORK_SETTING_INFO][WifiSetupUtil.DEVINFO_WIFIDIRECT_INFO][WifiSetupUtil.DEVINFO_WIFIDIRECT_MODE].InnerText;
                        }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in getting device info: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Waits four seconds, then asks the device for its identification and counts the child
        /// nodes under wifi_direct_conditions in the first successful response. It returns that
        /// count, 0 when no node reports SUCCESS, and -1 when anything throws.
        /// </summary>
        public async Task<int> CheckWifiDirectSelectedUserOrDevice()
        {
            try
            {
                // Fixed 4000 ms pause on every call, before the request is sent.
                await Task.Delay(4000);
                var getSerialNumPostSOAPResult = await PostSOAPRequestAsync(Url, InitDeviceIdentificationInformation());
                var getSerialNumNodeList = GetValuesFromSoapResponse(getSerialNumPostSOAPResult, "//kmdevinfo:get_device_identification_informationResponse");
                foreach (XmlNode xn in getSerialNumNodeList)
                {
                    if (ConvertStringToResultEnum(xn["kmdevinfo:result"].InnerText).Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS))
                    {

                        // Uses literal element names here, where GetDeviceIdentificationInfo uses
                        // the WifiSetupUtil constants; a missing element throws and ends in the -1
                        // path.
                        return xn["kmdevinfo:information"]["kmdevinfo:unique_information"]["kmdevinfo:network_setting_information"]["kmdevinfo:wifi_direct_information"]["kmdevinfo:wifi_direct_conditions"].ChildNodes.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error getting number of connected clients: " + ex.Message);
                // -1 keeps a failure apart from a real count of zero.
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Liveness probe used by WakeUpDeviceAsync. It gives SUCCESS only when
        /// get_authentication_status comes back with a SUCCESS result, and INVALID_VALUE_ERROR for
        /// an empty or missing answer or when no node succeeds.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> DeviceResponseChecker()
        {
            var getAuthMethodPostSOAPResult = await PostSOAPRequestAsync(Url, GetAuthenticationStatus());
            // Checking for empty text first skips the XML error that GetValuesFromSoapResponse
            // would log on every failed poll.
            if (string.IsNullOrEmpty(getAuthMethodPostSOAPResult))
            {
                return AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;
            }
            var getAuthStatusNodeList = GetValuesFromSoapResponse(getAuthMethodPostSOAPResult, "//kmauth:get_authentication_statusResponse");
            foreach (XmlNode xn in getAuthStatusNodeList)
            {
                if (ConvertStringToResultEnum(xn["kmauth:result"].InnerText).Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS))
                {
                    // The text is parsed again here; inside this branch the value is SUCCESS.
                    return ConvertStringToResultEnum(xn["kmauth:result"].InnerText);
                }
            }
            return AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;
        }
        /// <summary>
        /// Logs in as "Admin" with DeviceDefaultPassword using the given method. On SUCCESS it
        /// stores the returned token for later requests. The returned result is read from the
        /// _loginResponse field, which each response node overwrites.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> LoginDeviceViaManualInput(AuthenticationAuthorizationService.AUTHENTICATION_TYPE authenticationType)
        {
            // Fills _loginRequest, including the transformed password, which LoginDevice reads on
            // the next line.
            InitLoginProcedures(authenticationType, "Admin", DeviceDefaultPassword);

            var loginDeviceSOAPRequest = await PostSOAPRequestAsync(Url, LoginDevice(_loginRequest)).ConfigureAwait(true);

            var xmlNodeLoginResponse = GetValuesFromSoapResponse(loginDeviceSOAPRequest, "//kmauth:login_systemResponse");
            foreach (XmlNode xn in xmlNodeLoginResponse)
            {
                // A new response object per node, so only the last node's result remains.
                _loginResponse = new AuthenticationAuthorizationService.login_systemResponse
                {
                    result = ConvertStringToResultEnum(xn["kmauth:result"].InnerText),
                };
                if (_loginResponse.result == AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS)
                {
                    //--> save returned userToken/SessionID as HTTP header/cookie
                    // (for future SOAP requests)
                    Enum.TryParse(xn["kmauth:usertoken"].ChildNodes[0].InnerText, out AuthenticationAuthorizationService.ENCODE_TYPE encodeType);
                    _userToken.encode = encodeType;
                    // From here on, the request builders that pass _userToken.token send this
                    // value.
                    _userToken.token = xn["kmauth:usertoken"].ChildNodes[1].InnerText;
                }
                else
                {
                    Log.Debug("LOGIN STATUS: " + _loginResponse.result.ToString());
                }
            }
            var loginDeviceResult = _loginResponse.result;
            return loginDeviceResult;
        }
        /// <summary>
        /// Posts get_network_setting for WIRELESS_LAN with the token. On SUCCESS it parses the
        /// first grandchild of information as ON_OFF_TYPE into _wifiCurrentStatus and returns that
        /// field. With no answer, the cached value is returned unchanged.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.ON_OFF_TYPE> GetWifiStatus()
        {

            var getWifiStatusSOAPResponse = await PostSOAPRequestAsync(Url, InitGetWifiStatusProcess());
            if (string.IsNullOrEmpty(getWifiStatusSOAPResponse))
            {
                return _wifiCurrentStatus;
            }

            var regex = "";

            getWifiStatusSOAPResponse = Regex.Replace(getWifiStatusSOAPResponse, regex, string.Empty, RegexOptions.Compiled);

            var getWifiStatusNodeList = GetValuesFromSoapResponse(getWifiStatusSOAPResponse, "//kmdevset:get_network_settingResponse");

            foreach (XmlNode xn in getWifiStatusNodeList)
            {
                _getNWRes = new get_network_settingResponse
                {
                    result = ConvertStringToResultEnum(xn["kmdevset:result"].InnerText),
                };

                if (_getNWRes.result == AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS)
                {
                    Log.Debug("Wi-Fi STATUS: " + xn["kmdevset:information"].FirstChild.FirstChild.InnerText);

                    // The value is taken by position, not by element name. Enum.TryParse writes
                    // the default value into the field when the text names no member, so an
                    // unknown value overwrites the cached status.
                    Enum.TryParse(xn["kmdevset:information"].FirstChild.FirstChild.InnerText, out _wifiCurrentStatus);
                }
            }

            return _wifiCurrentStatus;
        }
        /// <summary>
        /// Sends set_network_setting with wireless_lan_mode ON. Only when the last response node
        /// reports SUCCESS does it go on to RestartNetwork and wait for it. No result is returned
        /// to the caller.
        /// </summary>
        public async Task TurnONWiFi()
        {
            var isTurnedON = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;

            var turnONWifiSOAPResponse = await PostSOAPRequestAsync(Url_device_setting, InitSwitchOnWifi()).ConfigureAwait(true);

            var getDeviceIdentificationInfoNodeList = GetValuesFromSoapResponse(turnONWifiSOAPResponse, "//kmdevset:set_network_settingResponse");
            foreach (XmlNode xn in getDeviceIdentificationInfoNodeList)
            {
                // Each node overwrites the result, so the last one decides.
                isTurnedON = ConvertStringToResultEnum(xn["kmdevset:result"].InnerText);
            }

            if (isTurnedON.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS))
            {
                await RestartNetwork();
            }
        }
        /// <summary>
        /// Sends restart_network, then polls RequestWifiAPEnum, whatever the restart result was,
        /// until it reports SUCCESS. It tries up to 240 times, 500 ms apart, and returns the last
        /// poll result. A successful poll also leaves a fresh enumeration handle in _enumResponse,
        /// ready for DiscoverAccessPointsViaDevice.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> RestartNetwork()
        {
            _restartResponse = new restart_networkResponse();

            var restartNetworkResponseString = await PostSOAPRequestAsync(Url_device_setting, InitRestartNetwork()).ConfigureAwait(true);

            var restartNetworkResponseNodeList = GetValuesFromSoapResponse(restartNetworkResponseString, "//kmdevctrl:restart_networkResponse");
            foreach (XmlNode xn in restartNetworkResponseNodeList)
            {
                // Stored for reference only; the method's return value comes from the polling
                // below.
                _restartResponse.result = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);
            }

            // Runs on the thread pool so the Thread.Sleep calls inside block a pool thread rather
            // than the caller.
            await Task.Run(async () =>
            {
                var attempts = 0;
                var max_attempts = 240;
                var timeout = 500;

                IsRestartNetworkDone = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;

                do
                {
                    IsRestartNetworkDone = await RequestWifiAPEnum();

                    // The pause also follows the successful attempt, so at least 500 ms passes
                    // even when the device answers at once.
                    Thread.Sleep(timeout);
                    attempts++;

                    Console.WriteLine("Device not yet online. Please try again.");
                } while (IsRestartNetworkDone != AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS &&
                            attempts < max_attempts);
            });

            // At most 240 attempts × 500 ms = 120 seconds of sleeping, plus the time of each
            // request.
            return IsRestartNetworkDone;
        }
        /// <summary>
        /// Builds both endpoint URLs from DeviceIPAddress on port 9090, then polls
        /// DeviceResponseChecker up to 240 times, 500 ms apart. It returns true once a poll reports
        /// SUCCESS, and false after all attempts fail.
        /// </summary>
        public async Task<bool> WakeUpDeviceAsync()
        {
            // Every other SOAP method posts to these two URLs, so this call normally comes first
            // in a session. A null DeviceIPAddress concatenates as empty text, so each post fails
            // and the loop runs all 240 attempts.
            Url = "http://" + DeviceIPAddress + ":9090/ws/km-wsdl/security/authentication_authorization";
            Url_device_setting = "http://" + DeviceIPAddress + ":9090/ws/km-wsdl/setting/device_setting";

            await Task.Run(async () =>
            {
                var attempts = 0;
                var max_attempts = 240;
                var timeout = 500;

                IsRestartNetworkDone = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;

                do
                {
                    IsRestartNetworkDone = await DeviceResponseChecker();

                    // Same 500 ms pause as RestartNetwork, taken with Task.Delay instead of
                    // blocking a thread.
                    await Task.Delay(timeout);
                    attempts++;

                    Log.Information("Device not yet online. Please try again.");
                } while (IsRestartNetworkDone != AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS &&
                            attempts < max_attempts);
            });

            // True only when the final poll succeeded; a timeout after 240 attempts gives false.
            return IsRestartNetworkDone.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS);
        }
        /// <summary>
        /// Asks the device to create a Wi-Fi access point enumeration, with number 0 from
        /// GetWifiAccessPointEnum. On SUCCESS it stores the returned handle in
        /// _enumResponse.enumeration. An empty answer gives INVALID_VALUE_ERROR. When the answer
        /// holds no matching node, the result left in _enumResponse from a previous call is
        /// returned.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> RequestWifiAPEnum()
        {

            var wifiAPEnumResponseString = await PostSOAPRequestAsync(Url_device_setting, GetWifiAccessPointEnum()).ConfigureAwait(true);
            if (string.IsNullOrEmpty(wifiAPEnumResponseString))
            {
                return AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;
            }
            var wifiApEnumNodeList = GetValuesFromSoapResponse(wifiAPEnumResponseString, "//kmdevctrl:create_wifi_access_point_enumerationResponse");
            foreach (XmlNode xn in wifiApEnumNodeList)
            {
                _enumResponse.result = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);
                if (_enumResponse.result == AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS)
                {
                    // int.Parse throws for non-numeric text, and nothing in this method catches
                    // it.
                    _enumResponse.enumeration = int.Parse(xn["kmdevctrl:enumeration"].InnerText);
                }
            }
            return _enumResponse.result;
        }
        /// <summary>
        /// Asks the device to release the enumeration handle held in _enumResponse. It returns the
        /// first response node's result, or INVALID_VALUE_ERROR when there is none.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> DestroyWifiAPEnum()
        {
            var destroyWifiEnumResponse = await PostSOAPRequestAsync(Url_device_setting, DestroyWifiAccessPointEnum()).ConfigureAwait(true);

            var destroyWifiAPNodeList = GetValuesFromSoapResponse(destroyWifiEnumResponse, "//kmdevctrl:destroy_wifi_access_point_enumerationResponse");
            foreach (XmlNode xn in destroyWifiAPNodeList)
            {
                return ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);
            }
            return AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;
        }

        /// <summary>
        /// Polls check_wifi_access_point_link_status for ConnectWifiApResponse.id up to 240 times,
        /// 500 ms apart, until a response result is SUCCESS. It returns false if any attempt threw
        /// or a successful response reported LINKDOWN. In every other case it returns true,
        /// including when all attempts end without SUCCESS.
        /// </summary>
        public async Task<bool> CheckWifiAPLinkStatus()
        {
            var attempts = 0;
            var max_attempts = 240;
            var timeout = 500;

            var success = true;

            // ConnectWifiApResponse is read outside the try block, so a null response throws to
            // the caller before any polling starts.
            var checkWifiAPLinkStatusRequest = new check_wifi_access_point_link_statusRequest
            {
                idSpecified = true,
                id = ConnectWifiApResponse.id,
            };

            // Starting from a non-success result keeps the loop condition true until a device
            // answer says otherwise.
            _checkWifiAPLinkStatusResponse = new check_wifi_access_point_link_statusResponse
            {
                result = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR
            };
            do
            {
                try
                {
                    var cwapLinkStatusSOAPResponse = await PostSOAPRequestAsync(Url_device_setting, InitCheckWifiAPLinkStatus(checkWifiAPLinkStatusRequest));
                    if (!string.IsNullOrEmpty(cwapLinkStatusSOAPResponse))
                    {
                        var cwapLinkStatusResponseNodeList = GetValuesFromSoapResponse(cwapLinkStatusSOAPResponse, "//kmdevctrl:check_wifi_access_point_link_statusResponse");
                        foreach (XmlNode xn in cwapLinkStatusResponseNodeList)
                        {
                            // link_status is optional; when it is missing, the value from an
                            // earlier poll, or the default on the first poll, stays.
                            if (xn["kmdevctrl:link_status"] != null)
                            {
                                _checkWifiAPLinkStatusResponse.link_status = ConvertStringToLinkStatusEnum(xn["kmdevctrl:link_status"].InnerText);
                            }
                            _checkWifiAPLinkStatusResponse.result = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);
                        }

                        if (_checkWifiAPLinkStatusResponse != null && _checkWifiAPLinkStatusResponse.result == AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS)
                        {
                            // LINKDOWN only marks failure; the loop still ends, because the result
                            // is SUCCESS.
                            if (_checkWifiAPLinkStatusResponse.link_status == LINK_STATUS_TYPE.LINKDOWN)
                            {
                                // break loop with failure
                                Log.Debug("Wi-Fi AP Link Status: " + _checkWifiAPLinkStatusResponse.link_status.ToString());
                                success = false;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception marks failure permanently, since no later success sets the flag
                    // back to true, but polling continues.
                    success = false;
                    Log.Debug("ConnectWiFiAccessPoint() check_wifi_access_point_link_status() [Attempt: " + attempts + "]", ex);
                }
                await Task.Delay(timeout);
                attempts++;

            } while (_checkWifiAPLinkStatusResponse != null &&
                        _checkWifiAPLinkStatusResponse.result != AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS &&
                        attempts < max_attempts);

            Log.Debug("ConnectWiFiAccessPoint attempts: " + attempts);
            return success;
        }
        /// <summary>
        /// Logs the access point, then sends set_direct_wifi_setting built from it to
        /// Url_device_setting. It returns the last response node's result. If there is no node, or
        /// if building or posting the request throws, it returns INTERNAL_ERROR.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> ConnectWifiAccessPoint(AccessPoint accessPoint)
        {

            var directWifiResponseResult = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INTERNAL_ERROR;

            try
            {
                // Kept in its own try so a failure while logging cannot stop the request.
                PrintAPInfoBeforeMapping(accessPoint);
            }
            catch (Exception ex)
            {
                Log.Error("Error in mapping current access point: " + ex.Message);
            }

            try
            {
                // InitDirectWifiRequest calls Contains and ToLower on the text fields, so a null
                // NetworkAuthenticationText or EncryptionText throws here and ends as
                // INTERNAL_ERROR.
                var connectWifiSoapResponse = await PostSOAPRequestAsync(Url_device_setting, InitDirectWifiRequest(accessPoint)).ConfigureAwait(true);

                var cwapResponseNodeList = GetValuesFromSoapResponse(connectWifiSoapResponse, "//kmdevctrl:set_direct_wifi_settingResponse");

                foreach (XmlNode xn in cwapResponseNodeList)
                {
                    directWifiResponseResult = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);

                }
                
            }
            catch (Exception ex)
            {
                Log.Error("Error in setting up Wi-Fi: " + ex.Message);
            }
            return directWifiResponseResult;
        }
        /// <summary>
        /// Sends get_direct_wifi_action_information for WIFI_EASY_SETUP in the app's language and
        /// returns the message_information text of the last response node, or an empty string on
        /// failure. When the result is SUCCESS and both the Wi-Fi Direct IP address and SSID are
        /// known, it reverts the PC's Wi-Fi before returning.
        /// </summary>
        public async Task<String> GetProposalSettingFromDevice()
        {
            var getProposalSettingResponseResult = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INTERNAL_ERROR;
            var messageInfoFromDevice = string.Empty;
            try
            {
                var getProposalSettingResponse = await PostSOAPRequestAsync(Url_device_setting, InitGetDirectWifiRequest()).ConfigureAwait(true);
           
                var cwapResponseNodeList = GetValuesFromSoapResponse(getProposalSettingResponse, "//kmdevctrl:get_direct_wifi_action_informationResponse");

                foreach (XmlNode xn in cwapResponseNodeList)
                {
                    getProposalSettingResponseResult = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);
                    
                    // If result parses to SUCCESS but this element is missing, the exception
                    // empties the message while the result stays SUCCESS, so the revert below
                    // still runs.
                    messageInfoFromDevice = xn["kmdevctrl:message_information"].InnerText;
                    
                }
            }
            catch (Exception ex)
            {
                messageInfoFromDevice = string.Empty;
                Log.Error("Error in getting message info from device: " + ex.Message);
            }

            if (getProposalSettingResponseResult.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS))
            {

                // Both values are needed: RevertWifiDirectSettings checks the IP address, and the
                // profile it deletes is named by the SSID.
                if (!string.IsNullOrEmpty(DeviceWifiDirectIPAddress) && !string.IsNullOrEmpty(DeviceWifiDirectSSID))
                {
                    await RevertWifiDirectSettings();
                }
            }


            return messageInfoFromDevice;

        }
        /// <summary>
        /// Sends cancel_direct_wifi_setting, using WIFI_EASY_END when the flag is true and
        /// WIFI_EASY_SETUP otherwise. It retries up to 10 times, waiting 500 ms before each try,
        /// for as long as the result is still TRIAL_MODE_NOT_SUPPORTED_ERROR. The final result is
        /// returned as its enum name.
        /// </summary>
        public async Task<string> CancelDirectWifiSetting(bool cancelWifiEasySetupMode)
        {
            // This code stands for "no answer yet": a failed post or an empty node list leaves it,
            // and the loop tries again. A device that really answers with this code is retried as
            // well.
            var getCancelDirectWifiSettingResult = AuthenticationAuthorizationService.RESULT_CODE_TYPE.TRIAL_MODE_NOT_SUPPORTED_ERROR;
            var attempts = 0;
            var max_attempts = 10;
            var timeout = 500;
            do
            {
                // The wait comes before the first attempt too, so at most 10 × 500 ms = 5 seconds
                // of waiting plus request time.
                await Task.Delay(timeout);
                attempts++;

                try
                {
                    Log.Debug($"attempts: {attempts}");
                    var getCancelDirectWifiSettingResponse = await PostSOAPRequestAsync(Url_device_setting, InitCancelDirectWifiRequest(cancelWifiEasySetupMode)).ConfigureAwait(true);

                    var cwapResponseNodeList = GetValuesFromSoapResponse(getCancelDirectWifiSettingResponse, "//kmdevctrl:cancel_direct_wifi_settingResponse");

                    foreach (XmlNode xn in cwapResponseNodeList)
                    {
                        getCancelDirectWifiSettingResult = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);

                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error in cancelling direct wifi setting: " + ex.Message);
                }
            } while (getCancelDirectWifiSettingResult.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.TRIAL_MODE_NOT_SUPPORTED_ERROR) &&
                            attempts < max_attempts);

            // Callers get the member name, for example "SUCCESS", not the enum value.
            return getCancelDirectWifiSettingResult.ToString();
        }
        /// <summary>
        /// Reads access points from the enumeration that RequestWifiAPEnum created, polling
        /// get_wifi_access_point_information every 250 ms up to 720 times, about three minutes of
        /// sleeping. Once a response reports ALL_GET_COMPLETE, it turns the response's child
        /// elements into entries, keeps those with an SSID and rebuilds AccessPoints. It stops
        /// early on INTERNAL_ERROR and returns the last result.
        /// </summary>
        public async Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> DiscoverAccessPointsViaDevice()
        {
            await Task.Run(async () =>
            {
                //--> Request responses for all AP
                var wifiRequest = new get_wifi_access_point_informationRequest
                {
                    enumeration = _enumResponse.enumeration
                };
                _wifiResponse = new get_wifi_access_point_informationResponse();

                if (_wifiAPDetailsList.Count > 0)
                {
                    _wifiAPDetailsList.Clear();
                }
                var timeout = 250;
                var attempts = 0;
                var max_attempts = 720;
                do
                {
                    var getAPFromDeviceSOAPRequest = await PostSOAPRequestAsync(Url_device_setting, GetAllAPsFromDeviceAsync(wifiRequest)).ConfigureAwait(true);

                    var xmlNodeGetAPResponse = GetValuesFromSoapResponse(getAPFromDeviceSOAPRequest, "//kmdevctrl:get_wifi_access_point_informationResponse");

                    foreach (XmlNode xn in xmlNodeGetAPResponse)
                    {
                        // Each node overwrites the result, and the loop condition below reads it.
                        _wifiResponse.result = ConvertStringToResultEnum(xn["kmdevctrl:result"].InnerText);

                        if (_wifiResponse.result.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.ALL_GET_COMPLETE))
                        {
                            //--> Extract each node and create corresponding APs
                            Log.Debug("ChildNodes.Count: " + xn["kmdevctrl:wifi_access_point_information"].ChildNodes.Count);
                            Log.Debug("ParentNode.Value: " + xn["kmdevctrl:wifi_access_point_information"].ParentNode.Value);
                            Log.Debug("xn.ChildNodes.Count: " + xn.ChildNodes.Count);

                            // Walks every child of the response node, including the result
                            // element. That element's only child is its text, which equals
                            // ALL_GET_COMPLETE and is skipped, so its entry gets no SSID and is
                            // dropped below.
                            foreach (XmlNode node in xn.ChildNodes)
                            {
                                _wifiAPDetails = new WIFI_ACCESS_POINT_INFORMATION_ENTRY();
                                foreach (XmlNode node2 in node.ChildNodes)
                                {
                                    if (node2.InnerText.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.ALL_GET_COMPLETE.ToString()))
                                    {
                                        continue;
                                    }

                                    // LocalName ignores the prefix, so matching works whatever
                                    // prefix the device uses.
                                    switch (node2.LocalName)
                                    {
                                        case "ssid":
                                            _wifiAPDetails.ssid = node2.InnerText;
                                            break;
                                        case "bssid":
                                            _wifiAPDetails.bssid = node2.InnerText;
                                            break;
                                        case "security":
                                            // Security text that names no
                                            // WIRELESS_LAN_SECURITY_TYPE member leaves the default
                                            // value, which MapAccessPointSettings shows as open.
                                            Enum.TryParse(node2.InnerText, out WIRELESS_LAN_SECURITY_TYPE wlanSecurityType);
                                            _wifiAPDetails.security = wlanSecurityType;
                                            break;
                                        case "rssi":
                                            // int.Parse throws for non-numeric rssi text; the
                                            // exception leaves Task.Run and reaches the caller
                                            // awaiting this method.
                                            _wifiAPDetails.rssi = int.Parse(node2.InnerText);
                                            break;
                                        case "wep_key_index":
                                            Enum.TryParse(node2.InnerText, out WEP_KEY_INDEX_TYPE wepKeyIndexType);
                                            _wifiAPDetails.wep_key_index = wepKeyIndexType;
                                            break;
                                        default:
                                            break;
                                    }
                                }

                                // Keeps only entries that received an ssid element.
                                if (_wifiAPDetails.ssid != null)
                                {
                                    _wifiAPDetailsList.Add(_wifiAPDetails);
                                }
                            }
                            _allAPDetailsArray = _wifiAPDetailsList.ToArray();
                            Log.Debug("allAPDetailsArray Length: " + _allAPDetailsArray.Length);


                            // Replaces AccessPoints with the device's view of the networks.
                            ParseWiFiInformation(_allAPDetailsArray);
                        }
                    }
                    // Completion needs no action here; the loop ends through its condition after
                    // the pause below.
                    if (_wifiResponse.result == AuthenticationAuthorizationService.RESULT_CODE_TYPE.ALL_GET_COMPLETE) { }
                    else if (_wifiResponse.result == AuthenticationAuthorizationService.RESULT_CODE_TYPE.INTERNAL_ERROR)
                    {
                        // break on error
                        break;
                    }
                    // Taken after the final, completed response too, so a successful scan takes at
                    // least one 250 ms pause.
                    Thread.Sleep(timeout);
                    attempts++;
                } while (_wifiResponse.result != AuthenticationAuthorizationService.RESULT_CODE_TYPE.ALL_GET_COMPLETE &&
                            attempts < max_attempts);
            });

            // If no response node was ever parsed, this is the default result of the new response
            // object.
            return _wifiResponse.result;
        }
        /// <summary>
        /// Lists the PC's available networks on every WLAN interface and logs them. It returns the
        /// SSID of the current connection, from the last interface whose current connection could
        /// be read, or null when no interface is connected or the WLAN client cannot be used.
        /// </summary>
        public async Task<string?> FetchWirelessNetworkFromClientPC()
        {
            string currentSSID = null;

            await Task.Run(() =>
            {
                try
                {
                    //--> Dictionary to display foundNetworks
                    Dictionary<string, WlanAvailableNetwork> foundNetworks = new Dictionary<string, WlanAvailableNetwork>();

                    //--> Local device Wireless client
                    WlanClient client = new WlanClient();
                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {
                        // Passing 0 requests the list without extra filter flags.
                        WlanAvailableNetwork[] networks = wlanIface.GetAvailableNetworkList(0);

                        _currentNetwork = new WlanConnectionAttributes();
                        try
                        {
                            // Reading CurrentConnection on an interface with no connection raises
                            // the Win32Exception caught below; that interface's networks are still
                            // logged.
                            _currentNetwork = wlanIface.CurrentConnection;

                            currentSSID = GetStringForSSID(_currentNetwork.WlanAssociationAttributes.Dot11Ssid);
                        }
                        catch (Win32Exception w32ex)
                        {
                            Log.Error("This interface is not connected to any network...");
                            Log.Error(w32ex.Message);
                        }
                        //-->Gets all networks from WLAN client interface
                        foreach (WlanAvailableNetwork network in networks)
                        {
                            WlanAvailableNetwork net = network;
                            // Keyed by SSID, so networks repeated under the same SSID collapse
                            // into one entry.
                            foundNetworks[GetStringForSSID(net.Dot11Ssid)] = network;

                            Log.Information(string.Format("Wireless network found. [SSID: {0}] [Security: {1}] [Encryption: {2}]",
                                                GetStringForSSID(net.Dot11Ssid),
                                                net.Dot11DefaultAuthAlgorithm.ToString(),
                                                net.Dot11DefaultCipherAlgorithm.ToString()));
                        }
                    }
                }
                catch (Win32Exception w32ex)
                {
                    Log.Error("Error: " + w32ex.Message);
                }
                catch (Exception exc)
                {
                    //--> Managed interface for native WiFi API
                    //    throws this Exception when Wi-Fi Hotspot functionality is enabled
                    Log.Error("This environment does not support Wireless Connection");
                    Log.Error(exc.Message);
                }
            });

            return currentSSID;
        }
        /// <summary>
        /// Scans through ManagedNativeWifi with a 10 second timeout, gathers the available networks
        /// of every interface by SSID, and turns each into a device-style entry. Empty SSIDs and
        /// the device's own Wi-Fi Direct SSID are skipped. AccessPoints is then rebuilt, and the
        /// method returns true, or false if a Win32Exception or any other exception occurred.
        /// </summary>
        public async Task<bool> GetAccessPointsFromPCAsync() //Get List of all accesspoints
        {
            return await Task.Run(async () =>
            {
                // Cleared before scanning, so a failed run leaves the list partly filled or empty.
                _wifiAPDetailsList.Clear();
                try
                {

                    //--> Dictionary to display foundNetworks
                    Dictionary<string, WlanAvailableNetwork> foundNetworks = new Dictionary<string, WlanAvailableNetwork>();

                    //--> Local device Wireless client
                    WlanClient client = new WlanClient();

                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {
                        // Awaited once per interface, right before that interface's network list
                        // is read.
                        await NativeWifi.ScanNetworksAsync(TimeSpan.FromSeconds(10));

                        WlanAvailableNetwork[] networks = wlanIface.GetAvailableNetworkList(0);
                        _currentNetwork = new WlanConnectionAttributes();
                        try
                        {
                            _currentNetwork = wlanIface.CurrentConnection;
                        }
                        catch (Win32Exception ex)
                        {
                            Log.Error("This interface is not connected to any network...");
                            Log.Error(ex.Message);
                        }

                        //-->Gets all networks from WLAN client interface
                        foreach (WlanAvailableNetwork network in networks)
                        {
                            // The last network seen for an SSID wins, across all interfaces.
                            foundNetworks[GetStringForSSID(network.Dot11Ssid)] = network;
                        }
                    }

                    foreach (KeyValuePair<string, WlanAvailableNetwork> elem in foundNetworks)
                    {
                        // Networks whose SSID decodes to an empty string are left out.
                        if (string.IsNullOrEmpty(elem.Key))
                        {
                            continue;
                        }

                        // Keeps the device's own Wi-Fi Direct network out of the list of networks
                        // it could join.
                        if (!string.IsNullOrEmpty(DeviceWifiDirectSSID))
                        {
                            if (elem.Key.Equals(DeviceWifiDirectSSID))
                            {
                                continue;
                            }
                        }

                        // The PC scan has no BSSID here, so a zero-filled placeholder is stored,
                        // and the PC's signal-quality value goes into the rssi field.
                        _wifiAPDetails = new WIFI_ACCESS_POINT_INFORMATION_ENTRY
                        {
                            ssid = elem.Key,
                            bssid = "00000000000000",
                            wep_key_index = WEP_KEY_INDEX_TYPE.INDEX_0,
                            rssi = (int)elem.Value.WlanSignalQuality,
                        };

                        // RSNA_PSK with CCMP becomes WPA2_PSK_AES, and WPA3_SAE with CCMP becomes
                        // WPA3_SAE_AES. Any other pair falls back to parsing the authentication
                        // name, which leaves the default value when the name is not a
                        // WIRELESS_LAN_SECURITY_TYPE member.
                        if (elem.Value.Dot11DefaultAuthAlgorithm.ToString().Equals("RSNA_PSK") &&
                            elem.Value.Dot11DefaultCipherAlgorithm.ToString().Equals("CCMP"))
                        {
                            _wifiAPDetails.security = WIRELESS_LAN_SECURITY_TYPE.WPA2_PSK_AES;
                        }
                        else if (elem.Value.Dot11DefaultAuthAlgorithm.ToString().Equals("WPA3_SAE") &&
                            elem.Value.Dot11DefaultCipherAlgorithm.ToString().Equals("CCMP"))
                        {
                            _wifiAPDetails.security = WIRELESS_LAN_SECURITY_TYPE.WPA3_SAE_AES;
                        }
                        else
                        {
                            Enum.TryParse(elem.Value.Dot11DefaultAuthAlgorithm.ToString(), out WIRELESS_LAN_SECURITY_TYPE wlanSecurityType);
                            _wifiAPDetails.security = wlanSecurityType;
                        }

                        _wifiAPDetailsList.Add(_wifiAPDetails);
                    }

                    _allAPDetailsArray = _wifiAPDetailsList.ToArray();
                    Log.Debug("allAPDetailsArray Length: " + _allAPDetailsArray.Length);

                    // AccessPoints now shows the networks the PC can see.
                    ParseWiFiInformation(_allAPDetailsArray);
                }
                catch (Win32Exception ex)
                {
                    Log.Error("Error: " + ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    //--> Managed interface for native WiFi API
                    //    throws this Exception when Wi-Fi Hotspot functionality is enabled
                    Log.Error("This environment does not suport Wireless Connection");
                    Log.Error(ex.Message);
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// Reads the pre-shared key from CurrentSSIDProfileFromPC, the profile XML saved by
        /// SaveCurrentWifiProfile, so that call must come first. The key is the text of the last
        /// child of the first sharedKey element. The SSID argument is only logged. An empty or
        /// non-XML profile, or one without sharedKey, ends in a catch and returns an empty string.
        /// </summary>
        public async Task<string> GetCurrentWifiPSK(string wifiSSID)
        {
            Log.Debug("PC Wifi SSID: " + wifiSSID);

            var preSharedKey = "";

            await Task.Run(() =>
            {
                try
                {
                    //--> Auto detect Pre-shared key if it is available on PC
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(CurrentSSIDProfileFromPC);

                    XmlNodeList xmlNodeListPSK = xmlDoc.GetElementsByTagName("sharedKey");
                    // In the profile layout written by ConnectWifiProfileToPC, the last child of
                    // sharedKey is keyMaterial.
                    preSharedKey = xmlNodeListPSK[0].LastChild.InnerText;
                }
                catch (ArgumentOutOfRangeException argEx)
                {
                    Log.Error("Argument Out of Range Error: " + argEx.Message);
                }
                catch (Exception ex)
                {
                    Log.Error("General exception when retrieving current AP's PSK: " + ex.Message);
                }
            });

            return preSharedKey;
        }
        /// <summary>
        /// Copies the user's SSID, security label and encryption label into CurrentAccessPoint and
        /// derives the matching Dot11 values from the labels.
        /// </summary>
        public async Task DoManualSetup(string ssid, string networkSecurity, string encryption)
        {
            await Task.Run(() =>
            {
                CurrentAccessPoint.SSID = ssid;
                CurrentAccessPoint.NetworkAuthenticationText = networkSecurity;
                CurrentAccessPoint.EncryptionText = encryption;
                GetWLANSecurityTypeAndEncryption(networkSecurity, encryption);
            });
        }
        /// <summary>
        /// Turns the security label into a Dot11AuthAlgorithm: "WPA2-PSK" becomes RSNA_PSK,
        /// "WPA2/WPA-PSK" WPA_PSK, "WPA3-SAE" WPA3 and "WPA3-SAE/WPA2-PSK" WPA3_SAE, and any other
        /// text becomes open. A cipher is then chosen from that value. The labels match the ones
        /// MapAccessPointSettings produces, so a change to one set must be made in the other.
        /// </summary>
        private void GetWLANSecurityTypeAndEncryption(string networkAuthType, string encryption)
        {
            switch (networkAuthType)
            {
                case "WPA2-PSK":
                    CurrentAccessPoint.Security = Dot11AuthAlgorithm.RSNA_PSK;
                    break;
                case "WPA2/WPA-PSK":
                    CurrentAccessPoint.Security = Dot11AuthAlgorithm.WPA_PSK;
                    break;
                case "WPA3-SAE":
                    CurrentAccessPoint.Security = Dot11AuthAlgorithm.WPA3;
                    break;
                case "WPA3-SAE/WPA2-PSK":
                    CurrentAccessPoint.Security = Dot11AuthAlgorithm.WPA3_SAE;
                    break;
                default:
                    CurrentAccessPoint.Security = Dot11AuthAlgorithm.IEEE80211_Open;
                    break;
            }

            switch (CurrentAccessPoint.Security)
            {
                case Dot11AuthAlgorithm.IEEE80211_Open:
                    // Open networks keep whatever cipher the access point already had.
                    CurrentAccessPoint.Encryption = CurrentAccessPoint.Encryption;
                    break;
                case Dot11AuthAlgorithm.WPA:
                case Dot11AuthAlgorithm.WPA_PSK:
                    // For WPA_PSK, an encryption text of "auto" in any case gives TKIP, and any
                    // other text gives CCMP; for example "AES" ends as CCMP. A null encryption
                    // text throws at ToLower.
                    CurrentAccessPoint.Encryption = encryption.ToLower().Equals("auto")
                                            ? Dot11CipherAlgorithm.TKIP
                                            : CurrentAccessPoint.Encryption = Dot11CipherAlgorithm.CCMP;
                    break;
                case Dot11AuthAlgorithm.RSNA:
                case Dot11AuthAlgorithm.RSNA_PSK:
                case Dot11AuthAlgorithm.WPA3:
                case Dot11AuthAlgorithm.WPA3_SAE:
                    // The WPA2 and WPA3 families get CCMP whatever encryption text was given.
                    CurrentAccessPoint.Encryption = Dot11CipherAlgorithm.CCMP;
                    break;
                default:
                    CurrentAccessPoint.Encryption = Dot11CipherAlgorithm.None;
                    break;
            }
            return;
        }
        /// <summary>
        /// Builds AccessPoints from a PC scan and fails if it is empty. It then finds the PC's
        /// current SSID if not known yet, selects the matching access point and reads its key from
        /// the saved profile. If a key was found and no cancellation was requested, it sends the
        /// settings to the device. True means the device answered SUCCESS.
        /// </summary>
        public async Task<bool> AutomaticWifiSetupViaPCWifiAP(CancellationToken ct)
        {
            // The boolean result is not read; only the count of AccessPoints is checked next.
            await GetAccessPointsFromPCAsync();
            if (AccessPoints.Count < 1)
            {
                return false;
            }
            if (string.IsNullOrEmpty(CurrentSSIDFromPC))
            {
                CurrentSSIDFromPC = await FetchWirelessNetworkFromClientPC();
            }

            // If no current SSID can be found, setup stops with false without contacting the
            // device.
            if (!string.IsNullOrEmpty(CurrentSSIDFromPC))
            {
                // When no SSID matches, CurrentAccessPoint keeps its earlier value and still
                // receives the key below.
                foreach (AccessPoint ap in AccessPoints)
                {
                    if (ap.SSID != null)
                    {
                        if (ap.SSID.Equals(CurrentSSIDFromPC))
                        {
                            CurrentAccessPoint = ap;
                            break;
                        }
                    }

                }
                // The key comes from CurrentSSIDProfileFromPC, so SaveCurrentWifiProfile must have
                // run for this SSID beforehand.
                CurrentAccessPoint.PreSharedKey = await GetCurrentWifiPSK(CurrentSSIDFromPC);

                // An empty key means no usable saved profile, and the method returns false without
                // a device request.
                var pcIsConnectedToWifiAP = CurrentAccessPoint.PreSharedKey != string.Empty;
                var wifiSetupSuccess = false;
                if (pcIsConnectedToWifiAP)
                {
                    // Cancellation is checked only here, once, just before the device request.
                    if(ct.IsCancellationRequested)
                    {
                        return false;
                    }
                    var connectToWifiAccessPoint = await ConnectWifiAccessPoint(CurrentAccessPoint);
                    wifiSetupSuccess = connectToWifiAccessPoint.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS);
                }

                return wifiSetupSuccess;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Sends CurrentAccessPoint, as filled by the user or by DoManualSetup, to the device; true
        /// only for a SUCCESS result.
        /// </summary>
        public async Task<bool> ConnectUserSelectedWifiAccessPoint()
        {
            var connectToWifiAccessPoint = await ConnectWifiAccessPoint(CurrentAccessPoint);
            var wifiConnectionSuccess = connectToWifiAccessPoint.Equals(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS);
            return wifiConnectionSuccess;
        }
        /// <summary>
        /// Builds AccessPoints from the PC's own scan through GetAccessPointsFromPCAsync and
        /// returns its boolean.
        /// </summary>
        public async Task<bool> GenerateAPListOfDevice()
        {
            var accessPointsRetrievedSuccessfully = await GetAccessPointsFromPCAsync();
            return accessPointsRetrievedSuccessfully;
        }

        /*
        * ---------------------------
        * HELPER METHODS starts here!
        * ---------------------------
        */
        //--> Get list of node values from SOAP response
        public XmlNodeList GetValuesFromSoapResponse(string soapContent, string xnNodeKeyWord)
        {
            // Parses soapContent, registers a fixed set of prefixes and selects nodes with the
            // XPath xnNodeKeyWord. Any failure, including null text, non-XML text or an XPath
            // using an unregistered prefix, is logged and returns the empty list below, so
            // callers' foreach loops simply do nothing.
            try
            {
                var xDocDeviceSOAP = new XmlDocument();
                xDocDeviceSOAP.LoadXml(soapContent);
                // XPath matches by namespace URI, not by the prefix in the response. Each prefix
                // used in a caller's XPath (kmauth, kmdevinfo, kmdevset, kmdevctrl) must be
                // registered here with the URI the device uses, or nothing matches.
                var nsmgr = new XmlNamespaceManager(xDocDeviceSOAP.NameTable);
                nsmgr.AddNamespace("SOAP-ENV", "http://www.w3.org/2003/05/soap-envelope");
                nsmgr.AddNamespace("SOAP-ENC", "http://www.w3.org/2003/05/soap-encoding");
                nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                nsmgr.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                nsmgr.AddNamespace("c14n", "http://www.w3.org/2001/10/xml-exc-c14n#");
                nsmgr.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                nsmgr.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
                nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                nsmgr.AddNamespace("discovery", "http://schemas.xmlsoap.org/ws/2005/04/discovery");
                nsmgr.AddNamespace("eventing", "http://schemas.xmlsoap.org/ws/2004/08/eventing");
                nsmgr.AddNamespace("addressing", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
                nsmgr.AddNamespace("kmauth", "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization");
                nsmgr.AddNamespace("wsdd", "http://tempuri.org/wsdd.xsd");
                nsmgr.AddNamespace("wsa5", "http://tempuri.org/wsa5.xsd");
                nsmgr.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");
                nsmgr.AddNamespace("kmaccmgt", "http://www.cydalio.com/ws/km-wsdl/setting/account_management");
                nsmgr.AddNamespace("kmaddrbook", "http://www.cydalio.com/ws/km-wsdl/setting/address_book");
                nsmgr.AddNamespace("kmauthset", "http://www.cydalio.com/ws/km-wsdl/setting/authentication_authorization_setting");
                nsmgr.AddNamespace("kmboxinfo", "http://www.cydalio.com/ws/km-wsdl/setting/box_information");
                nsmgr.AddNamespace("kmcntinfo", "http://www.cydalio.com/ws/km-wsdl/log/counter_information");
                nsmgr.AddNamespace("kmdevset", "http://www.cydalio.com/ws/km-wsdl/setting/device_setting");
                nsmgr.AddNamespace("kmjobmng", "http://www.cydalio.com/ws/km-wsdl/job/job_management");
                nsmgr.AddNamespace("kmloginfo", "http://www.cydalio.com/ws/km-wsdl/log/log_information");
                nsmgr.AddNamespace("kmpanelset", "http://www.cydalio.com/ws/km-wsdl/setting/panel_setting");
                nsmgr.AddNamespace("kmstored", "http://www.cydalio.com/ws/km-wsdl/job/stored_data_operation");
                nsmgr.AddNamespace("kmscn", "http://www.cydalio.com/ws/km-wsdl/job/scan_operation");
                nsmgr.AddNamespace("kmuserlist", "http://www.cydalio.com/ws/km-wsdl/setting/user_list");
                nsmgr.AddNamespace("kmdevinfo", "http://www.cydalio.com/ws/km-wsdl/information/device_information");
                nsmgr.AddNamespace("kmdevctrl", "http://www.cydalio.com/ws/km-wsdl/information/device_control");
                nsmgr.AddNamespace("kmfaxset", "http://www.cydalio.com/ws/km-wsdl/setting/fax_setting");
                nsmgr.AddNamespace("kmdevstts", "http://www.cydalio.com/ws/km-wsdl/status/device_status");
                nsmgr.AddNamespace("kmhypasmgt", "http://www.cydalio.com/ws/km-wsdl/extension/hypas_application_management");
                nsmgr.AddNamespace("kmcertmgt", "http://www.cydalio.com/ws/km-wsdl/setting/certificate_management");
                nsmgr.AddNamespace("kmfirmwareupdate", "http://www.cydalio.com/ws/km-wsdl/extension/firmware_update");
                nsmgr.AddNamespace("kmmaint", "http://www.cydalio.com/ws/km-wsdl/information/maintenance");
                // Selection starts at the document element, and the callers' "//" paths search its
                // whole subtree.
                XmlNodeList xnl = xDocDeviceSOAP.DocumentElement.SelectNodes(xnNodeKeyWord, nsmgr);
                int nodeCount = xnl.Count;
                return xnl;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
            // An empty list, so callers find no node in a response that is missing or not XML.
            return new XmlDocument().ChildNodes;
        }

        //--> Send SOAP request
        public async Task<string> PostSOAPRequestAsync(string url, string text)
        {
            // Posts text as UTF-8 text/xml to url and returns the body, whatever the HTTP status
            // code. Any exception, such as an invalid URL, a network failure or a timeout, is
            // logged and gives null. Callers either test that with IsNullOrEmpty or rely on
            // GetValuesFromSoapResponse returning an empty list for it.
            try
            {
                // The using blocks dispose the content and request once the response body has been
                // read.
                using (HttpContent content = new StringContent(text, Encoding.UTF8, "text/xml"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = content;
                    // ResponseHeadersRead returns after the headers, and the body is read inside
                    // this using block while the response is still open.
                    using (var response =
                        await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true))
                    {
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[Message] Error in SOAP Request: " + ex.Message);
                if (ex.InnerException != null)
                {
                    // The inner exception is logged in full because it usually carries the socket
                    // or TLS cause.
                    Log.Error("[InnerException] Error in SOAP Request: " + ex.InnerException.ToString());
                }
                return null;
            }
        }

        //--> Compose Login SOAP Request
        private void InitLoginProcedures(AuthenticationAuthorizationService.AUTHENTICATION_TYPE authenticationType, string userID, string password)
        {
            // The user ID and the plain password go in here; the request object keeps only the
            // transformed password.
            _loginRequest = new AuthenticationAuthorizationService.login_systemRequest
            {
                authentication_method = authenticationType,
                authentication_methodSpecified = true,
                userid = userID,
            };

            // LoginDevice adds the password element only when this result is non-empty.
            _loginRequest.password = new KMWSDL.PasswordEncrypt.PasswordEncrypt().getPasswordString(_loginRequest.userid, password);
        }
        //--> Compose Connect SOAP Request
        private string InitDirectWifiRequest(AccessPoint accessPoint)
        {
            // Builds set_direct_wifi_setting from the SSID, the pre-shared key and the two label
            // texts, without the user token. Authentication is chosen by substring: WPA3 is tested
            // before WPA2. For example "WPA2/WPA-EAP" contains WPA2 but is not "WPA2/WPA-PSK", so
            // it becomes WPA2_PERSONAL.
            Log.Information($"Security: {accessPoint.Security} NetworkAuthenticationText: {accessPoint.NetworkAuthenticationText}");

            var wifiRequest = new DIRECT_WIFI_SETTING_ENTRY
            {
                ssid = accessPoint.SSID,
                password = accessPoint.PreSharedKey
            };

            // "WPA3-SAE/WPA2-PSK" contains both WPA3 and WPA2, so the WPA3 test must come first to
            // reach WPA3_WPA2_PERSONAL.
            if (accessPoint.NetworkAuthenticationText.Contains( "WPA3"))
            {
                if (accessPoint.NetworkAuthenticationText.Equals("WPA3-SAE/WPA2-PSK"))
                {
                    wifiRequest.network_authentication = DEVCTRL_AUTHENTICATION_TYPE.WPA3_WPA2_PERSONAL;
                }
                else
                {
                    wifiRequest.network_authentication = DEVCTRL_AUTHENTICATION_TYPE.WPA3_PERSONAL;
                }
            }
            else if (accessPoint.NetworkAuthenticationText.Contains("WPA2"))
            {
                if (accessPoint.NetworkAuthenticationText.Equals("WPA2/WPA-PSK"))
                {
                    wifiRequest.network_authentication = DEVCTRL_AUTHENTICATION_TYPE.WPA_WPA2_PERSONAL;
                }
                else
                {
                    wifiRequest.network_authentication = DEVCTRL_AUTHENTICATION_TYPE.WPA2_PERSONAL;
                }
            }
            else
            {
                wifiRequest.network_authentication = DEVCTRL_AUTHENTICATION_TYPE.OPEN;
            }

            // Only a text containing "aes" in any case selects AES; every other text, including a
            // localized auto label without it, selects AUTO.
            if (accessPoint.EncryptionText.ToLower().Contains("aes"))
            {
                wifiRequest.encryption = ENCRYPTION_ALGORITHM_TYPE.AES;
            }
            else
            {
                wifiRequest.encryption = ENCRYPTION_ALGORITHM_TYPE.AUTO;
            }

            Log.Information($"Network authentication set: {wifiRequest.network_authentication}");

            set_direct_wifi_settingRequest setDirectWifiSettingRequest = new set_direct_wifi_settingRequest
            {
                wifi_information = wifiRequest
            };

            var soapRequest = new SoapRequest(Prefix, "set_direct_wifi_setting", "http://www.cydalio.com/ws/km-wsdl/information/device_control");

            // The whole DIRECT_WIFI_SETTING_ENTRY is passed as one parameter; turning it into XML
            // is left to SoapRequest.
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "wifi_information", setDirectWifiSettingRequest.wifi_information);

            return soapRequest.ToString();
        }

        /// <summary>
        /// Builds get_direct_wifi_action_information for WIFI_EASY_SETUP with the language of the
        /// current UI culture, without the user token.
        /// </summary>
        private string InitGetDirectWifiRequest()
        {

            get_direct_wifi_action_informationRequest requestState = new get_direct_wifi_action_informationRequest
            {
                operation_kind = WIFI_OPERATION_KIND_TYPE.WIFI_EASY_SETUP,
                language = GetCurrentAppLanguage(CultureInfo.CurrentCulture)
            };

            var soapRequest = new SoapRequest(Prefix, "get_direct_wifi_action_information", "http://www.cydalio.com/ws/km-wsdl/information/device_control");

            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "operation_kind", requestState.operation_kind);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "language", requestState.language);

            return soapRequest.ToString();
        }

        /// <summary>
        /// Builds cancel_direct_wifi_setting without a token; false asks for WIFI_EASY_SETUP and
        /// true for WIFI_EASY_END.
        /// </summary>
        private string InitCancelDirectWifiRequest(bool cancelWifiEasySetupMode)
        {

            var requestState = new cancel_direct_wifi_settingRequest();

            if (!cancelWifiEasySetupMode)
            {
                requestState.operation_kind = WIFI_OPERATION_KIND_TYPE.WIFI_EASY_SETUP;
            }
            else
            {
                requestState.operation_kind = WIFI_OPERATION_KIND_TYPE.WIFI_EASY_END;

            }
            var soapRequest = new SoapRequest(Prefix, "cancel_direct_wifi_setting", "http://www.cydalio.com/ws/km-wsdl/information/device_control");

            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "operation_kind", requestState.operation_kind);

            return soapRequest.ToString();
        }
        //--> Compose Login Request
        private string LoginDevice(AuthenticationAuthorizationService.login_systemRequest login_systemRequest)
        {
            // Adds the method and user ID, and the password only when the transformed password
            // string is non-empty.
            var soapRequest = new SoapRequest(Prefix, "login_system", "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization");
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization",
                        "authentication_method", login_systemRequest.authentication_method);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization",
                        "userid", login_systemRequest.userid);
            if (!string.IsNullOrEmpty(login_systemRequest.password))
            {
                soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization",
                            "password", login_systemRequest.password);
            }
            return soapRequest.ToString();
        }
        //--> Initialize process for switching ON Wi-Fi
        private string InitSwitchOnWifi()
        {
            // Builds set_network_setting for WIRELESS_LAN with wireless_lan_mode ON and the user
            // token, so a successful login must come first.
            var set_network_settingRequest = new set_network_settingRequest
            {
                type = NETWORK_SETTING_ENTRY_TYPE.WIRELESS_LAN,
                information = new NETWORK_SETTING_ENTRY
                {
                    wireless_lan = new WIRELESS_LAN_ENTRY(),
                },
            };
            set_network_settingRequest.information.wireless_lan.wireless_lan_modeSpecified = true;
            // The mode and its Specified flag are set together on the entry passed as information.
            set_network_settingRequest.information.wireless_lan.wireless_lan_mode = AuthenticationAuthorizationService.ON_OFF_TYPE.ON;

            var soapRequest = new SoapRequest(Prefix, "set_network_setting", "http://www.cydalio.com/ws/km-wsdl/setting/device_setting", _userToken.token);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/setting/device_setting",
                        "type", set_network_settingRequest.type);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/setting/device_setting",
                        "information", set_network_settingRequest.information);

            return soapRequest.ToString();
        }
        //--> Compose Status Request
        private string GetAuthenticationStatus()
        {
            // No parameters and no token, so it works before login; that is why WakeUpDeviceAsync
            // can use it as its probe.
            var soapRequest = new SoapRequest(Prefix, "get_authentication_status", "http://www.cydalio.com/ws/km-wsdl/security/authentication_authorization");

            return soapRequest.ToString();
        }
        //--> Initialize process for retrieving Wi-Fi information/status from device
        private string InitGetWifiStatusProcess()
        {

            // Reads the wireless LAN settings and needs the user token.
            var get_network_settingRequest = new get_network_settingRequest
            {
                type = NETWORK_SETTING_ENTRY_TYPE.WIRELESS_LAN
            };

            var soapRequest = new SoapRequest(Prefix, "get_network_setting", "http://www.cydalio.com/ws/km-wsdl/setting/device_setting", _userToken.token);

            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/setting/device_setting", "type", get_network_settingRequest.type);

            return soapRequest.ToString();
        }
        //--> Compose Restart Network Request
        private string InitRestartNetwork()
        {
            // No parameters beyond the user token.
            var soapRequest = new SoapRequest(Prefix, "restart_network", "http://www.cydalio.com/ws/km-wsdl/information/device_control", _userToken.token);
            return soapRequest.ToString();
        }

        //--> Compose Get Wifi AP enumeration
        private string GetWifiAccessPointEnum()
        {
            // The handle the device returns for this request is stored by RequestWifiAPEnum and
            // reused by the read and destroy requests.
            var createWifiAPEnumRequest = new create_wifi_access_point_enumerationRequest
            {
                number = 0,  /* Last Enumeration */
            };

            var soapRequest = new SoapRequest(Prefix, "create_wifi_access_point_enumeration", "http://www.cydalio.com/ws/km-wsdl/information/device_control", _userToken.token);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "number", createWifiAPEnumRequest.number);

            return soapRequest.ToString();
        }
        //--> Get List of all Access Points SOAP Request
        private string GetAllAPsFromDeviceAsync(get_wifi_access_point_informationRequest get_wifi_access_point_informationRequest)
        {
            // Requests the entries of the given enumeration handle with the user token. The full
            // request text is logged on each call, so once per 250 ms poll during a device scan.
            var soapRequest = new SoapRequest(Prefix, "get_wifi_access_point_information", "http://www.cydalio.com/ws/km-wsdl/information/device_control", _userToken.token);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "enumeration", get_wifi_access_point_informationRequest.enumeration);
            Log.Information("Get All APs from Device Request: " + soapRequest?.ToString());
            return soapRequest.ToString();
        }
        //--> Initialize Check Wi-Fi AP link status Request
        private string InitCheckWifiAPLinkStatus(check_wifi_access_point_link_statusRequest check_wifi_access_point_link_statusRequest)
        {
            // Asks for the link status of one connection id, with the user token.
            var soapRequest = new SoapRequest(Prefix, "check_wifi_access_point_link_status", "http://www.cydalio.com/ws/km-wsdl/information/device_control", _userToken.token);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "id", check_wifi_access_point_link_statusRequest.id);
            return soapRequest.ToString();
        }
        //--> Compose Connect to WLAN AP Request
        private string ConnectToWifiAccessPoint(AccessPoint selectedAPByUser)
        {
            // Builds connect_wifi_access_point from the access point through
            // MapToWirelessLanSecurity, with the user token.
            var connect_wifi_access_pointRequest = new connect_wifi_access_pointRequest
            {
                wifi_access_point_information = MapToWirelessLanSecurity(selectedAPByUser)
            };

            var soapRequest = new SoapRequest(Prefix, "connect_wifi_access_point", "http://www.cydalio.com/ws/km-wsdl/information/device_control", _userToken.token);

            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control",
                        "wifi_access_point_information", connect_wifi_access_pointRequest.wifi_access_point_information);

            return soapRequest.ToString();
        }

        //--> Compose DestroyWifiAPenumeration
        private string DestroyWifiAccessPointEnum()
        {
            // Sends the handle currently held in _enumResponse, so it releases the enumeration
            // created by the last RequestWifiAPEnum.
            var soapRequest = new SoapRequest(Prefix, "destroy_wifi_access_point_enumeration", "http://www.cydalio.com/ws/km-wsdl/information/device_control", _userToken.token);
            soapRequest.AddParam(Prefix, "http://www.cydalio.com/ws/km-wsdl/information/device_control", "enumeration", _enumResponse.enumeration);
            return soapRequest.ToString();
        }
        //--> Compose Get Device Identification Information
        private string InitDeviceIdentificationInformation()
        {
            // No token and no parameters; the callers post it to Url.
            var soapRequest = new SoapRequest(Prefix, "get_device_identification_information", "http://www.cydalio.com/ws/km-wsdl/information/device_information");
            return soapRequest.ToString();
        }

        //--> Helper methods
        //--> Parse all AP information to AccessPoint class
        private void ParseWiFiInformation(WIFI_ACCESS_POINT_INFORMATION_ENTRY[] wifiEntries)
        {
            // Clears AccessPoints and adds one AccessPoint per entry with an SSID.
            // MapAccessPointSettings turns each entry's security type into Dot11 values and
            // display labels, and the BSSID and rssi are passed through.
            if (AccessPoints.Count > 0)
            {
                AccessPoints.Clear();
            }
            AccessPoint ap;
            foreach (WIFI_ACCESS_POINT_INFORMATION_ENTRY we in wifiEntries)
            {
                // A second guard; both producers already add only entries with an SSID.
                if (we.ssid == null)
                {
                    continue;
                }
                MapAccessPointSettings(we, out WlanAvailableNetwork network, out string networkAuth, out string encryption);
                ap = new AccessPoint(we.bssid, we.ssid, network, networkAuth, encryption, we.rssi);
                AccessPoints.Add(ap);
                Log.Information(string.Format("[SSID: {0}], [Security: {1}/{2}], [Encryption: {3}/{4}], [BSSID: {5}]",
                                                ap.SSID,
                                                ap.Security.ToString(),
                                                networkAuth,
                                                ap.Encryption.ToString(),
                                                encryption,
                                                ap.BSSID));
            }
        }
        /// <summary>
        /// Table from the device's security type to Dot11 values and two labels. The WPA labels are
        /// literal strings that GetWLANSecurityTypeAndEncryption and InitDirectWifiRequest match
        /// exactly. For example WPA2_WPA_PSK_TKIP_AES gives WPA_PSK/TKIP and "WPA2/WPA-PSK", which
        /// InitDirectWifiRequest turns into WPA_WPA2_PERSONAL.
        /// </summary>
        private void MapAccessPointSettings(WIFI_ACCESS_POINT_INFORMATION_ENTRY wifiEntry,
                                            out WlanAvailableNetwork network,
                                            out string networkAuth,
                                            out string encryption)
        {
            network = new WlanAvailableNetwork();
            switch (wifiEntry.security)
            {
                case WIRELESS_LAN_SECURITY_TYPE.OPEN:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.IEEE80211_Open;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.None;
                    // Open and no-encryption labels come from localized resources, not literals.
                    networkAuth = Resource.OPEN;
                    encryption = Resource.WIFI_AUTHENTICATION_NONE;
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WEP:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.IEEE80211_Open;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.WEP;
                    networkAuth = Resource.OPEN;
                    // WEP is shown as open authentication with the WEP cipher.
                    encryption = "WEP";
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_PSK_TKIP_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.WPA_PSK;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.TKIP;
                    networkAuth = "WPA2/WPA-PSK";
                    // The TKIP/AES mixes get the localized auto label; InitDirectWifiRequest sends
                    // AUTO for it unless that text contains "aes".
                    encryption = Resource.AUTO;
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_PSK_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.WPA_PSK;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.CCMP;
                    networkAuth = "WPA2/WPA-PSK";
                    encryption = "AES";
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA2_PSK_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.RSNA_PSK;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.CCMP;
                    networkAuth = "WPA2-PSK";
                    encryption = "AES";
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_EAP_TKIP_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.WPA;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.TKIP;
                    networkAuth = "WPA2/WPA-EAP";
                    encryption = Resource.AUTO;
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_EAP_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.WPA;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.CCMP;
                    networkAuth = "WPA2/WPA-EAP";
                    encryption = "AES";
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA2_EAP_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.RSNA;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.CCMP;
                    networkAuth = "WPA2-EAP";
                    encryption = "AES";
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA3_SAE_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.WPA3;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.CCMP;
                    networkAuth = "WPA3-SAE";
                    encryption = "AES";
                    break;
                case WIRELESS_LAN_SECURITY_TYPE.WPA3_WPA2_SAE_PSK_AES:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.WPA3_SAE;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.CCMP;
                    networkAuth = "WPA3-SAE/WPA2-PSK";
                    encryption = "AES";
                    break;
                // Unknown types, including the default left by a failed parse, are shown as open
                // with no encryption.
                default:
                    network.Dot11DefaultAuthAlgorithm = Dot11AuthAlgorithm.IEEE80211_Open;
                    network.Dot11DefaultCipherAlgorithm = Dot11CipherAlgorithm.None;
                    networkAuth = Resource.OPEN;
                    encryption = Resource.WIFI_AUTHENTICATION_NONE;
                    break;
            }
        }

        //--> Map NETWORK ADAPTER INFO to WIFI_AP_INFO
        private WIFI_ACCESS_POINT_INFORMATION_ENTRY MapToWirelessLanSecurity(AccessPoint accessPoint)
        {
            // Builds a device access point entry from an AccessPoint: the SSID, a security type
            // from MapToLanSecurity, the BSSID or a placeholder, WEP fields only for the WEP
            // cipher, and the pre-shared key only for PSK and SAE authentication.
            var wifiAPInfo = new WIFI_ACCESS_POINT_INFORMATION_ENTRY
            {
                ssid = accessPoint.SSID,
                security = MapToLanSecurity(accessPoint.Security, accessPoint.Encryption)
            };

            // A null or empty BSSID is replaced by the placeholder below.
            if (accessPoint.BSSID != null && accessPoint.BSSID != string.Empty)
            {
                wifiAPInfo.bssid = accessPoint.BSSID;
            }
            else
            {
                //--> Dummy BSSID value
                //-----------------------------
                wifiAPInfo.bssid = "000000000000";
                //-----------------------------
            }

            // WEP key index and key are sent only when the cipher is WEP.
            if (accessPoint.Encryption == Dot11CipherAlgorithm.WEP)
            {
                wifiAPInfo.wep_key_indexSpecified = true;
                wifiAPInfo.wep_key_index = MapToWEPKeyIndex(accessPoint.WepEncrptionIndex);
                wifiAPInfo.wep_key = accessPoint.WEPKey;
            }
            if (accessPoint.Security == Dot11AuthAlgorithm.RSNA_PSK ||
                accessPoint.Security == Dot11AuthAlgorithm.WPA_PSK ||
                accessPoint.Security == Dot11AuthAlgorithm.WPA3 ||
                accessPoint.Security == Dot11AuthAlgorithm.WPA3_SAE)
            {
                wifiAPInfo.pre_shared_key = accessPoint.PreSharedKey;
            }

            return wifiAPInfo;
        }

        /// <summary>
        /// Reverse of MapAccessPointSettings: the authentication value picks the family and the
        /// cipher splits it. For example, WPA with CCMP gives WPA2_WPA_EAP_AES, and
        /// MapAccessPointSettings maps that back to WPA and CCMP. An unlisted authentication
        /// becomes OPEN.
        /// </summary>
        private WIRELESS_LAN_SECURITY_TYPE MapToLanSecurity(Dot11AuthAlgorithm auth,
                                                            Dot11CipherAlgorithm encryption)
        {
            WIRELESS_LAN_SECURITY_TYPE security;
            switch (auth)
            {
                case Dot11AuthAlgorithm.IEEE80211_Open:
                    // Open authentication with any cipher other than None counts as WEP.
                    if (encryption == Dot11CipherAlgorithm.None)
                    {
                        security = WIRELESS_LAN_SECURITY_TYPE.OPEN;
                    }
                    else
                    {
                        security = WIRELESS_LAN_SECURITY_TYPE.WEP;
                    }
                    break;
                case Dot11AuthAlgorithm.WPA_PSK:
                    // Only TKIP selects the mixed TKIP/AES type; any other cipher selects the
                    // AES-only type.
                    if (encryption == Dot11CipherAlgorithm.TKIP)
                    {
                        security = WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_PSK_TKIP_AES;
                    }
                    else
                    {
                        security = WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_PSK_AES;
                    }
                    break;
                case Dot11AuthAlgorithm.WPA:
                    if (encryption == Dot11CipherAlgorithm.TKIP)
                    {
                        security = WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_EAP_TKIP_AES;
                    }
                    else
                    {
                        security = WIRELESS_LAN_SECURITY_TYPE.WPA2_WPA_EAP_AES;
                    }
                    break;
                case Dot11AuthAlgorithm.WPA3:
                    security = WIRELESS_LAN_SECURITY_TYPE.WPA3_SAE_AES;
                    break;
                case Dot11AuthAlgorithm.WPA3_SAE:
                    security = WIRELESS_LAN_SECURITY_TYPE.WPA3_WPA2_SAE_PSK_AES;
                    break;
                case Dot11AuthAlgorithm.RSNA:
                    security = WIRELESS_LAN_SECURITY_TYPE.WPA2_EAP_AES;
                    break;
                case Dot11AuthAlgorithm.RSNA_PSK:
                    security = WIRELESS_LAN_SECURITY_TYPE.WPA2_PSK_AES;
                    break;
                default:
                    security = WIRELESS_LAN_SECURITY_TYPE.OPEN;
                    break;
            }
            return security;
        }
        /// <summary>
        /// Indexes 0 to 3 map to their members, and any other value falls back to INDEX_0; for
        /// example 4 gives INDEX_0.
        /// </summary>
        private WEP_KEY_INDEX_TYPE MapToWEPKeyIndex(int index)
        {
            return index switch
            {
                0 => WEP_KEY_INDEX_TYPE.INDEX_0,
                1 => WEP_KEY_INDEX_TYPE.INDEX_1,
                2 => WEP_KEY_INDEX_TYPE.INDEX_2,
                3 => WEP_KEY_INDEX_TYPE.INDEX_3,
                _ => WEP_KEY_INDEX_TYPE.INDEX_0,
            };
        }

        /// <summary>
        /// Only logs the SSID, the labels, the enum values and their indexes before the access
        /// point is turned into a request.
        /// </summary>
        private void PrintAPInfoBeforeMapping(AccessPoint ap)
        {
            Log.Information(">>>>> PrintAPInfoBeforeMapping()");
            Log.Information(string.Format("[SSID: {0}] [Network Auth (Text): {1}] [Security: {2}] [Network Auth (index): {3}] [Encryption (Text): {4}] [Encryption: {5}] [Encryption (index): {6}]",
                                            ap.SSID,
                                            ap.NetworkAuthenticationText,
                                            ap.Security.ToString(),
                                            ap.NetworkAuthIndex,
                                            ap.EncryptionText,
                                            ap.Encryption.ToString(),
                                            ap.EncryptionIndex
                                            ));
            Log.Information("<<<<< PrintAPInfoBeforeMapping()");
        }
        /// <summary>
        /// Looks on every interface for a saved profile whose name equals CurrentSSIDFromPC and
        /// stores its XML in CurrentSSIDProfileFromPC. It must run while the PC's original SSID is
        /// known and before GetCurrentWifiPSK or any revert. When no profile matches, the field
        /// keeps its old value.
        /// </summary>
        public async Task SaveCurrentWifiProfile()
        {
            await Task.Run(() =>
            {
                try
                {
                    WlanClient client = new WlanClient();
                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {

                        foreach (WlanProfileInfo profileInfo in wlanIface.GetProfiles())
                        {
                            //--> SSID becomes the profile name
                            string profileName = profileInfo.ProfileName;
                            Log.Debug("Access Point Profile Name: " + profileName);
                            // Exact, case-sensitive comparison of the profile name with the SSID.
                            if (profileName.Equals(CurrentSSIDFromPC))
                            {
                                //--> Get the Xml file of the currently connected profile
                                CurrentSSIDProfileFromPC = wlanIface.GetProfileXml(profileName);
                                Log.Debug("AP Profile retrieved: " + profileName);

                                // Leaves only this interface's profile loop; a later interface
                                // with a matching profile overwrites the stored XML.
                                break;
                            }
                        }
                    }
                }
                catch (Win32Exception ex)
                {
                    Log.Error("Error: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Error("SaveCurrentWifiProfile fatal error: " + ex.Message);
                }
            });

        }

        /// <summary>
        /// Reads the DHCP server addresses of the PC's Wi-Fi adapters and stores the last one
        /// found. With true it goes into DeviceWifiDirectIPAddress, and the whole scan repeats
        /// without delay until that property is non-empty. With false it goes into DHCPServer after
        /// a single pass.
        /// </summary>
        public async Task RetrieveWifiDirectIPAddress(bool isWifiDirectIPAddress)
        {
            await Task.Run(() =>
            {
                do
                {
                    NetworkInterface[] NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    IPInterfaceProperties adapterProperties;
                    //--> Gets the available IPAddress of current PC network
                    //    with property of IsDHCPEnabled = true;
                    foreach (NetworkInterface adapter in NetworkInterfaces)
                    {
                        // An adapter is skipped unless its name contains "Wi-Fi", matched
                        // case-sensitively; when the PC has only one adapter, that adapter is used
                        // whatever its name.
                        if (!adapter.Name.Contains("Wi-Fi") && NetworkInterfaces.Length > 1)
                        {
                            continue;
                        }

                        adapterProperties = adapter.GetIPProperties();
                        IPAddressCollection dhcpServers = adapterProperties.DhcpServerAddresses;

                        // Only adapters that report a DHCP server are used, and every address they
                        // report overwrites the previous one.
                        if (dhcpServers.Count > 0)
                        {
                            Log.Debug("Adapter Name: " + adapter.Name +
                                                " Adapter Description: " + adapter.Description +
                                                $" Interface Type: {adapter.NetworkInterfaceType}");

                            foreach (IPAddress dns in dhcpServers)
                            {
                                Log.Debug($"Found ip address: {dns}");
                                if (isWifiDirectIPAddress)
                                {
                                    // The DHCP server seen on the Wi-Fi adapter is taken as the
                                    // device's Wi-Fi Direct address.
                                    DeviceWifiDirectIPAddress = dns.ToString();
                                }
                                else
                                {
                                    DHCPServer = dns.ToString();
                                }

                            }
                        }

                    }
                } while (string.IsNullOrEmpty(DeviceWifiDirectIPAddress) && isWifiDirectIPAddress);

            });

        }
        /// <summary>
        /// For each interface, writes a WPA2PSK/AES passphrase profile for the given SSID and key
        /// and connects to it. When either argument is null or empty, the saved
        /// CurrentSSIDProfileFromPC and CurrentSSIDFromPC are used instead. With nulls, as
        /// RevertWifiDirectSettings passes them, Encoding.UTF8.GetBytes throws, the error is
        /// logged, and the finally block falls back to the saved profile.
        /// </summary>
        public async Task ConnectWifiProfileToPC(string wifiProfileSSID, string wifiProfilePSK)
        {
            await Task.Run(() =>
            {

                try
                {
                    WlanClient client = new();
                    var xml = string.Empty;
                    var wifiSSID = string.Empty;
                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {

                        try
                        {
                            wifiSSID = wifiProfileSSID;
                            // The SSID goes into the hex element as UTF-8 bytes; for example "AB"
                            // becomes "4142".
                            var hexSSID = Encoding.UTF8.GetBytes(wifiSSID);
                            var wifiSSID_in_Hex = Convert.ToHexString(hexSSID);
                            // Escaping keeps characters such as & and < in the key or SSID from
                            // breaking the profile XML.
                            var wifiPSK = System.Security.SecurityElement.Escape(wifiProfilePSK);
                            var escapedSSID = System.Security.SecurityElement.Escape(wifiSSID);

                            xml = $"<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{escapedSSID}</name><SSIDConfig><SSID><hex>{wifiSSID_in_Hex}</hex><name>{escapedSSID}</name></SSID></SSIDConfig><connectionType>ESS</connectionType><MSM><security><authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption><sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{wifiPSK}</keyMaterial></sharedKey><keyIndex>0</keyIndex></security></MSM></WLANProfile>";
                        }
                        catch (Exception ex)
                        {
                            Log.Error("ConnectWifiProfileToPC: " + ex.ToString() + " >> Proceeding to finally tag <<");
                        }

                        finally
                        {
                            // The saved profile replaces the built XML only when an argument is
                            // missing, and only if such a profile exists.
                            if (string.IsNullOrEmpty(wifiProfileSSID) || string.IsNullOrEmpty(wifiProfilePSK))
                            {
                                if (!string.IsNullOrEmpty(CurrentSSIDProfileFromPC))
                                {
                                    xml = CurrentSSIDProfileFromPC;
                                }

                                if (!string.IsNullOrEmpty(CurrentSSIDFromPC))
                                {
                                    wifiSSID = CurrentSSIDFromPC;
                                }
                            }

                            if (!string.IsNullOrEmpty(xml))
                            {
                                // true overwrites an existing profile of the same name, and
                                // AllUser makes it available to all users.
                                wlanIface.SetProfile(WlanProfileFlags.AllUser, xml, true);
                                // Connects by profile name, which in the built XML is the SSID
                                // itself.
                                wlanIface.Connect(WlanConnectionMode.Profile, Dot11BssType.Any, wifiSSID);
                            }
                            // Logged whether or not a profile was written.
                            Log.Information("END of Revert Wi-Fi Settings process");
                        }
                    }
                }
                catch (Win32Exception ex)
                {
                    Log.Error("Error: " + ex.Message);
                }
                catch (Exception generalEx)
                {
                    Log.Error("Fatal error in ConnectWifiProfileToPC: " + generalEx.Message);
                }
            });
        }

        /// <summary>
        /// Runs netsh to delete the saved profile named after DeviceWifiDirectSSID, with quotes
        /// removed from the name so it stays inside the quoted argument. It waits for netsh to exit
        /// and logs its output. A null SSID gives an empty name.
        /// </summary>
        private async Task DeleteWifiDirectProfile()
        {
            await Task.Run(() =>
            {
                Process proc = SystemUtil.CreateProcess("netsh", "wlan delete profile name=\"" + DeviceWifiDirectSSID?.Replace("\"", string.Empty) + "\"");

                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;

                proc.Start();
                var output = proc.StandardOutput.ReadToEnd();
                var error = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                Log.Debug("output: " + output + " error: " + error);

            });
        }
        /// <summary>
        /// Does nothing until the Wi-Fi Direct IP address is known. Otherwise it deletes the Wi-Fi
        /// Direct profile and then reconnects the PC with the saved original profile through
        /// ConnectWifiProfileToPC(null, null).
        /// </summary>
        public async Task RevertWifiDirectSettings()
        {
            if (string.IsNullOrEmpty(DeviceWifiDirectIPAddress))
            {
                return;
            }
            Log.Debug("** REVERTING WI-FI DIRECT CONNECTION **");

            await DeleteWifiDirectProfile();

            await ConnectWifiProfileToPC(null, null);
        }

        /// <summary>
        /// Deletes the Wi-Fi Direct profile with netsh when its SSID is known, writes the saved
        /// original profile back on each interface and connects to it, and then ends the process.
        /// Environment.Exit runs on both the normal and the error path, so control never returns to
        /// the caller.
        /// </summary>
        public async Task RevertAccessPointOfPCAfterExit()
        {
            await Task.Run(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(DeviceWifiDirectSSID))
                    {
                        Log.Debug("Wi-Fi Profile: " + DeviceWifiDirectSSID);

                        // Quotes are removed from the SSID so the name stays inside the quoted
                        // netsh argument.
                        Process proc = SystemUtil.CreateProcess("netsh", "wlan delete profile name=\"" + DeviceWifiDirectSSID.Replace("\"", string.Empty) + "\"");

                        proc.StartInfo.RedirectStandardError = true;
                        proc.StartInfo.RedirectStandardOutput = true;

                        proc.Start();
                        var output = proc.StandardOutput.ReadToEnd();
                        var error = proc.StandardError.ReadToEnd();
                        proc.Kill();

                        Log.Debug("output: " + output + " error: " + error);
                    }

                    WlanClient client = new();
                    var xml = string.Empty;
                    var wifiSSID = string.Empty;
                    foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                    {
                        // Without a saved profile, xml stays empty and the interface is left
                        // unchanged.
                        if (!string.IsNullOrEmpty(CurrentSSIDProfileFromPC))
                        {
                            xml = CurrentSSIDProfileFromPC;
                        }

                        if (!string.IsNullOrEmpty(CurrentSSIDFromPC))
                        {
                            wifiSSID = CurrentSSIDFromPC;
                        }

                        if (!string.IsNullOrEmpty(xml))
                        {
                            wlanIface.SetProfile(WlanProfileFlags.AllUser, xml, true);
                            wlanIface.Connect(WlanConnectionMode.Profile, Dot11BssType.Any, wifiSSID);
                        }
                        Log.Information("END of RevertAccessPointOfPCAfterExit");
                    }
                    // Ends the process with the current exit code once all interfaces are handled.
                    Environment.Exit(Environment.ExitCode);
                }
                catch (Exception ex)
                {
                    Log.Error("Error in reverting Access Point after exit: " + ex.Message);
                    Environment.Exit(Environment.ExitCode);
                }
            });
        }

        /// <summary>
        /// Derives an eight-character password from a MAC address text. Each colon, together with a
        /// dot right after it, is removed; the first six characters are dropped; the rest is
        /// lowercased, hashed with SHA-256 over its UTF-8 bytes and written as hex, and the first
        /// eight hex digits are returned. For example "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF",
        /// then "ddeeff", whose hash gives the result. Input with six or fewer characters left
        /// after stripping throws.
        /// </summary>
        public string GetWifiDirectPasswordViaHash(string wifiMacAddress)
        {
            // Regex to remove MAC Address separators
            var regex = @"(:\.?)";
            // Only colons, each with an optional dot right after, are removed; other separators
            // stay in the text.
            var wifiMACSubString = Regex.Replace(wifiMacAddress, regex, string.Empty);

            var firstApril2015WifiMacAddress = wifiMACSubString[6..].ToLowerInvariant();
            var sha256Generator = SHA256.Create();
            var stringBuilder = new StringBuilder();
            var sha256Encoded = sha256Generator.ComputeHash(Encoding.UTF8.GetBytes(firstApril2015WifiMacAddress));
            foreach (byte b in sha256Encoded)
            {
                // "x2" writes each byte as two lowercase hex digits, so the 32-byte hash becomes
                // 64 characters.
                stringBuilder.Append(b.ToString("x2"));
            }
            // The first eight hex digits are the first four bytes of the hash.
            return stringBuilder.ToString()[..8];
        }
        /// <summary>
        /// Runs netsh three times in order: first "wlan show networks" to read the interface name
        /// into _networkInterfaceName, then disables that interface and enables it again. If the
        /// name could not be read, the last two commands run with the value left from before.
        /// </summary>
        public async Task RestartPCWifi()
        {

            await ProcessEnableDisableWifi("wlan show networks", true);
            await ProcessEnableDisableWifi("interface set interface name=\"" + _networkInterfaceName + "\" admin=disabled", false);
            await ProcessEnableDisableWifi("interface set interface name=\"" + _networkInterfaceName + "\" admin=enabled", false);
        }

        /// <summary>
        /// Returns false only when the PC reports a current SSID that differs from
        /// DeviceWifiDirectSSID; an empty or null SSID counts as still connected and gives true.
        /// </summary>
        public async Task<bool> CheckIfStillConnectedToWifiDirect()
        {
            var currentPCSSIDConnected = await FetchWirelessNetworkFromClientPC();
            Log.Information("CurrentSSIDFromPC" + CurrentSSIDFromPC + " currentPCSSIDConnected: " + currentPCSSIDConnected + " DeviceWifiDirectSSID: " + DeviceWifiDirectSSID);
            if (!string.IsNullOrEmpty(currentPCSSIDConnected))
            {
                if (!currentPCSSIDConnected.Equals(DeviceWifiDirectSSID))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Installs a callback that accepts a server certificate only when there are no SSL policy
        /// errors, then wraps the handler in the single HttpClient. The callback is consulted only
        /// for https URLs; the URLs built in WakeUpDeviceAsync use http.
        /// </summary>
        private void ValidateServerCertificates()
        {
            _clientHandler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
            _httpClient = new HttpClient(_clientHandler);
        }
        /// <summary>
        /// Text that names no member, including empty text, gives the enum's default value.
        /// Enum.TryParse also accepts numeric text and is case-sensitive here.
        /// </summary>
        private AuthenticationAuthorizationService.RESULT_CODE_TYPE ConvertStringToResultEnum(string stringToBeConverted)
        {
            Enum.TryParse(stringToBeConverted, out AuthenticationAuthorizationService.RESULT_CODE_TYPE result);
            return result;
        }
        /// <summary>
        /// Same rule as ConvertStringToResultEnum: text that names no member gives the default
        /// authentication type.
        /// </summary>
        private AuthenticationAuthorizationService.AUTHENTICATION_TYPE ConvertStringToAuthTypeEnum(string stringToBeConverted)
        {
            Enum.TryParse(stringToBeConverted, out AuthenticationAuthorizationService.AUTHENTICATION_TYPE result);
            return result;
        }
        /// <summary>
        /// Decodes only the first SSIDLength bytes as UTF-8; a length of 0 gives an empty string,
        /// and invalid bytes become replacement characters.
        /// </summary>
        private string GetStringForSSID(Dot11Ssid ssid)
        {
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }
        /// <summary>
        /// Text that names no member gives the default link status.
        /// </summary>
        private LINK_STATUS_TYPE ConvertStringToLinkStatusEnum(string stringToBeConverted)
        {
            Enum.TryParse(stringToBeConverted, out LINK_STATUS_TYPE result);
            return result;
        }

        /// <summary>
        /// Maps the code from the localization service to the device's language type and falls back
        /// to English when the code is not in the table. Chinese and Portuguese use keys with a
        /// script or region, such as "zh-Hans" and "pt-PT", while plain "pt" maps to Brazilian
        /// Portuguese. For example "fr" gives FRENCH and "pt-BR" gives ENGLISH. A null code throws
        /// at TryGetValue.
        /// </summary>
        public LANGUAGE_TYPE GetCurrentAppLanguage(CultureInfo cultureInfo)
        {
            var currentDotNetAlpha2Code = _localizationService.GetTwoLanguageCode(cultureInfo);
            var map = new Dictionary<string, LANGUAGE_TYPE>
            {
                { "ar", LANGUAGE_TYPE.ARABIC },
                { "ca", LANGUAGE_TYPE.CATALONIA },
                { "zh-Hans", LANGUAGE_TYPE.SIMPLIFIED_CHINESE },
                { "zh-Hant", LANGUAGE_TYPE.TRADITIONAL_CHINESE },
                { "cs", LANGUAGE_TYPE.CZECH },
                { "da", LANGUAGE_TYPE.DANISH },
                { "nl", LANGUAGE_TYPE.DUTCH },
                { "en", LANGUAGE_TYPE.ENGLISH },
                { "fi", LANGUAGE_TYPE.FINNISH },
                { "fr", LANGUAGE_TYPE.FRENCH },
                { "de", LANGUAGE_TYPE.GERMAN },
                { "el", LANGUAGE_TYPE.GREEK },
                { "he", LANGUAGE_TYPE.HEBREW },
                { "hu", LANGUAGE_TYPE.HUNGARIAN },
                { "ja", LANGUAGE_TYPE.JAPANESE },
                { "it", LANGUAGE_TYPE.ITALIAN },
                { "ko", LANGUAGE_TYPE.KOREAN },
                { "no", LANGUAGE_TYPE.NORWEGIAN },
                { "pl", LANGUAGE_TYPE.POLISH },
                { "pt", LANGUAGE_TYPE.PORTUGUESE_BRAZILIAN },
                { "pt-PT", LANGUAGE_TYPE.PORTUGUESE },
                { "ro", LANGUAGE_TYPE.ROMANIA },
                { "ru", LANGUAGE_TYPE.RUSSIAN },
                { "es", LANGUAGE_TYPE.SPANISH },
                { "sv", LANGUAGE_TYPE.SWEDISH },
                { "th", LANGUAGE_TYPE.THAI },
                { "tr", LANGUAGE_TYPE.TURKISH },
                { "vi", LANGUAGE_TYPE.VIETNAMESE }
            };

            if (map.TryGetValue(currentDotNetAlpha2Code, out var desiredLanguage))
            {
                return desiredLanguage;
            }

            return map["en"];
        }

        /// <summary>
        /// Runs netsh with the given arguments and waits for it to finish. When asked, it reads the
        /// interface name from the line of output that starts with "Interface name". For example ":
        /// Wi-Fi\r\n…" after the colon slice has "\n" at index 8, so Substring(2, 7) gives
        /// "Wi-Fi\r\n", and Trim leaves "Wi-Fi". Output without that text throws
        /// ArgumentOutOfRangeException, which is logged, and the old name stays.
        /// </summary>
        private async Task ProcessEnableDisableWifi(string argument, bool needInfoExtraction)
        {
            try
            {
                await Task.Run(() =>
                {
                    Process proc = SystemUtil.CreateProcess("netsh", argument);

                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardOutput = true;

                    proc.Start();
                    var output = proc.StandardOutput.ReadToEnd();
                    var error = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();

                    if (needInfoExtraction)
                    {
                        // IndexOf returns -1 when the text is missing, and slicing from -1 throws
                        // into the catch below.
                        _networkInterfaceName = output[output.IndexOf("Interface name")..];

                        if (!string.IsNullOrEmpty(_networkInterfaceName))
                        {
                            _networkInterfaceName = _networkInterfaceName[_networkInterfaceName.IndexOf(":")..];
                            _networkInterfaceName = _networkInterfaceName.Substring(2, _networkInterfaceName.IndexOf("\n") - 1).Trim();
                        }
                        Log.Debug("Network interface name: " + _networkInterfaceName);
                    }
                });
            }
            catch (ArgumentOutOfRangeException argEx)
            {
                Log.Error("Argument Out of Range Error: " + argEx.Message);
            }
            catch (Exception ex)
            {
                Log.Error("General exception when retrieving network interface name: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the session's device and PC values, including both URLs, and sets
        /// CurrentAccessPoint to null so its next read yields a new empty one. The login token, the
        /// enumeration handle and AccessPoints are left as they are.
        /// </summary>
        async public Task UnregisterWifiSetup()
        {
            await Task.Run(() =>
            {
                DeviceWifiDirectSSID = string.Empty;
                DeviceWifiDirectIPAddress = string.Empty;
                DeviceWifiDirectPassword = string.Empty;
                DeviceIPAddress = string.Empty;
                DeviceDefaultPassword = string.Empty;
                DHCPServer = string.Empty;
                // The getter recreates the object on the next read, so readers never see null.
                CurrentAccessPoint = null;

                CurrentSSIDFromPC = string.Empty;
                CurrentSSIDProfileFromPC = string.Empty;
                Url = string.Empty;
                Url_device_setting = string.Empty;
                
            });



        }

        #endregion
    }
}
