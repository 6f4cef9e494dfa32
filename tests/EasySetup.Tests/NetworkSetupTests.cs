/*
 * Checks the SOAP requests WifiSettingService sends, and the network view models' replies to
 * messenger messages and navigation. Each test makes its own HttpListener endpoint on a free
 * loopback port and points both service URLs at it. The endpoint records each request and answers
 * in the request's own namespace. Recipients passed through Track stay strongly referenced until
 * Dispose unregisters them from WeakReferenceMessenger.Default, so handlers don't carry over into
 * later tests. The collection attribute makes these tests run one at a time with the others in
 * that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Models.Wifisetup;
using EasySetup.Services;
using EasySetup.ViewModels;
using Xunit;
using AuthenticationAuthorizationService = EasySetup.Models.Wsdl.AuthenticationAuthorizationService;

namespace EasySetup.Tests;

/// <summary>
/// The SOAP requests WifiSettingService sends for the network pages, against a loopback stand-in
/// of the device's endpoint (its Url and Url_device_setting point at it), and the rules of the
/// network view models. The PC here has no Wi-Fi (wlanapi), which the access-point scan reports.
/// </summary>
[Collection(nameof(WizardJobsCollection))]
public class NetworkSetupTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so the listener is already up when the URLs
    /// below are set.
    /// </summary>
    private readonly DeviceEndpoint _device = new();
    private readonly WifiSettingService _service = new(new LocalizationService());
    /// <summary>
    /// The tests read its Back and Forward lists to see which navigation calls the view models
    /// made.
    /// </summary>
    private readonly DiscoveryAndSelectionTests.Navigation _navigation = new();
    private readonly List<object> _recipients = new();

    public NetworkSetupTests()
    {
        // Both URLs reach the same listener; it tells the services apart by the ns1 namespace in
        // each request, while the tests check the recorded path.
        _service.Url = _device.BaseUrl + "ws/km-wsdl/security/authentication_authorization";
        _service.Url_device_setting = _device.BaseUrl + "ws/km-wsdl/setting/device_setting";
    }

    public void Dispose()
    {
        // Unregistering first means no handler runs against a device that is about to close.
        _recipients.ForEach(WeakReferenceMessenger.Default.UnregisterAll);
        _device.Dispose();
    }

    [Fact]
    public async Task LoginKeepsTheTokenThatSwitchingWifiOnThenSends()
    {
        _service.DeviceDefaultPassword = "secret";

        // The request carries the user id Admin, so the endpoint's token is "token-Admin".
        Assert.Equal(AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS, await _service.LoginDeviceViaManualInput(AuthenticationAuthorizationService.AUTHENTICATION_TYPE.LOCAL_AUTHENTICATION));
        Assert.Equal(AuthenticationAuthorizationService.ON_OFF_TYPE.OFF, await _service.GetWifiStatus());
        await _service.TurnONWiFi();

        var login = _device.Requests[0];
        Assert.EndsWith("authentication_authorization", login.Path);
        Assert.Contains(">login_system<", Operation(login.Body));
        Assert.Contains("<ns1:userid>Admin</ns1:userid>", login.Body);
        Assert.Contains("<ns1:password>secret</ns1:password>", login.Body);
        var set = _device.Requests.Single(r => Operation(r.Body).Contains("set_network_setting"));
        Assert.EndsWith("device_setting", set.Path);
        Assert.Contains("<ns1:wireless_lan_mode>ON</ns1:wireless_lan_mode>", set.Body);
        // Every request after the login carries the token the device gave.
        Assert.All(_device.Requests.Skip(1), r => Assert.Contains("<kmauth:token>token-Admin</kmauth:token>", r.Body));
        // Five operations are sent in this order: the login, one read of the mode, then the set,
        // restart and enumeration steps that TurnONWiFi triggers because the mode read back OFF.
        Assert.Equal(new[] { ">login_system<", ">get_network_setting<", ">set_network_setting<", ">restart_network<", ">create_wifi_access_point_enumeration<" },
            _device.Requests.Select(r => Operation(r.Body)));

        // A device that no longer answers leaves the status as it was, and switching on sends nothing more.
        _service.Url = _service.Url_device_setting = "http://127.0.0.1:1/";
        Assert.Equal(AuthenticationAuthorizationService.ON_OFF_TYPE.OFF, await _service.GetWifiStatus());
        await _service.TurnONWiFi();
        // The count is still five, so the failed calls reached nothing recorded.
        Assert.Equal(5, _device.Requests.Count);
    }

    [Theory]
    [InlineData("WPA2-PSK", "AES", "SUCCESS", "WPA2_PERSONAL", "AES")]
    [InlineData("WPA3-SAE/WPA2-PSK", "AES", "SUCCESS", "WPA3_WPA2_PERSONAL", "AES")]
    [InlineData("WPA2/WPA-PSK", "Auto", "SUCCESS", "WPA_WPA2_PERSONAL", "AUTO")]
    [InlineData("Open", "Auto", "INTERNAL_ERROR", "OPEN", "AUTO")]
    public async Task ManualSetupSendsTheAccessPointToTheDevice(string authentication, string encryption, string result, string sentAuthentication, string sentEncryption)
    {
        _device.Result = result;
        await _service.DoManualSetup("Office", authentication, encryption);
        // The key is set after DoManualSetup has built CurrentAccessPoint, and its angle brackets
        // must come out XML-escaped in the body.
        _service.CurrentAccessPoint.PreSharedKey = "p@ss<word>";

        // INTERNAL_ERROR makes the connect return false, yet the request is still sent.
        Assert.Equal(result == "SUCCESS", await _service.ConnectUserSelectedWifiAccessPoint());

        // DoManualSetup itself talks to no device; the connect sends the only request.
        var request = Assert.Single(_device.Requests);
        Assert.EndsWith("device_setting", request.Path);
        Assert.Contains("<ns1:set_direct_wifi_setting><ns1:wifi_information><ns1:ssid>Office</ns1:ssid><ns1:password>p@ss&lt;word&gt;</ns1:password>", request.Body);
        Assert.Contains($"<ns1:network_authentication>{sentAuthentication}</ns1:network_authentication><ns1:encryption>{sentEncryption}</ns1:encryption>", request.Body);
    }

    [Theory]
    [InlineData(false, "WIFI_EASY_SETUP")]
    [InlineData(true, "WIFI_EASY_END")]
    public async Task CancellingEndsOrLeavesTheEasySetupMode(bool cancelWifiEasySetupMode, string operationKind)
    {
        // The endpoint's default Result is returned as the plain string "SUCCESS".
        Assert.Equal("SUCCESS", await _service.CancelDirectWifiSetting(cancelWifiEasySetupMode));
        Assert.Contains($"<ns1:operation_kind>{operationKind}</ns1:operation_kind>", Assert.Single(_device.Requests).Body);
    }

    [Fact]
    public async Task AccessPointScanWithoutWifiOnThisPCShowsTheError()
    {
        var viewModel = Track(new NetworkSetupAPListViewModel(_navigation, _service, new WiredLANService()));

        // The scan runs asynchronously, so the test waits for the error state before asserting.
        WeakReferenceMessenger.Default.Send(new StartAPScanningMessage());
        await DiscoveryAndSelectionTests.Until(() => viewModel.IsErrorState);

        Assert.False(viewModel.IsLoading);
        Assert.Empty(viewModel.AccessPoints);
        Assert.Equal(Resource.ERR_TURNONWIFI, viewModel.ErrorMessage);
        Assert.False(viewModel.IsSkipVisible);
    }

    [Theory]
    [InlineData(true, "DIRECT-ab-M1")]
    [InlineData(false, "127.0.0.7")]
    public async Task FromTheDeviceListTheDeviceIsSetUpAndSkipIsOffered(bool isWifiDirect, string address)
    {
        var device = new Device { Address = address, MacAddress = "00:11:22:AA:BB:CC", ConnectionType = isWifiDirect ? Resource.WIFI_DIRECT : Resource.LAN };
        // Each `new object()` recipient is kept alive through Track, because the weak messenger
        // would otherwise let it be collected and its reply would stop.
        WeakReferenceMessenger.Default.Register<SelectedDeviceRequestMessage>(Track(new object()), (r, m) => m.Reply(device));
        var wiredLAN = new WiredLANService();
        var viewModel = Track(new NetworkSetupAPListViewModel(_navigation, _service, wiredLAN));

        WeakReferenceMessenger.Default.Send(new HostPCNotConnectedToAPMessage());
        await DiscoveryAndSelectionTests.Until(() => viewModel.IsErrorState);

        Assert.True(viewModel.IsSkipVisible);
        // For Wi-Fi Direct the address is the SSID and the password comes from hashing the MAC;
        // the IP stays null and the wired LAN service gets an empty string. For a LAN device, both
        // services get the IP instead.
        Assert.Equal(isWifiDirect ? address : null, _service.DeviceWifiDirectSSID);
        Assert.Equal(isWifiDirect ? _service.GetWifiDirectPasswordViaHash(device.MacAddress) : null, _service.DeviceWifiDirectPassword);
        Assert.Equal(isWifiDirect ? null : address, _service.DeviceIPAddress);
        Assert.Equal(isWifiDirect ? string.Empty : address, wiredLAN.DeviceIPAddress);
        await viewModel.GoBack();
        Assert.Equal("Back", Assert.Single(_navigation.Back));
        // After GoBack the IP is an empty string in both cases, not null.
        Assert.Empty(_service.DeviceIPAddress);
    }

    [Fact]
    public async Task CancelOnTheAutomaticPageEndsOnTheDeviceList()
    {
        WeakReferenceMessenger.Default.Register<SelectedDeviceRequestMessage>(Track(new object()), (r, m) => m.Reply(new Device()));
        var discoveries = 0;
        WeakReferenceMessenger.Default.Register<StartDiscoveryMessage>(Track(new object()), (r, m) => discoveries++);
        // Kept alive so it can handle the back step from the automatic page; the second Back and
        // the single StartDiscoveryMessage depend on it.
        Track(new NetworkSetupViewModel(_navigation, _service, new WiredLANService()));

        await Track(new NetworkSetupAutoViewModel(_navigation, _service)).Cancel();
        await DiscoveryAndSelectionTests.Until(() => discoveries == 1);

        // Back from the automatic page, then from the network set-up page to the device list.
        Assert.Equal(new[] { null, "Back" }, _navigation.Back);
    }

    [Theory]
    [InlineData("Office", "WPA2/WPA-PSK", "Auto", "WPA2/WPA-PSK", "Auto")]
    [InlineData("Cafe", "Open", "WEP", "Open", "Auto")]
    [InlineData("Lab", "WPA2-EAP", "AES", "Open", "AES")]
    [InlineData(null, null, null, "WPA2-PSK", "AES")]
    public void ChosenAccessPointFillsTheManualPage(string ssid, string authentication, string encryption, string expectedAuthentication, string expectedEncryption)
    {
        var list = Track(new NetworkSetupAPListViewModel(_navigation, _service, new WiredLANService()));
        if (ssid == null)
        {
            list.GoManualSetup();
        }
        else
        {
            list.SelectedAccessPoint = new AccessPoint { SSID = ssid, NetworkAuthenticationText = authentication, EncryptionText = encryption };
            list.GoNext();
        }

        // The navigation carries a null parameter, so the manual view model has to pick up the
        // choice from the shared service or messenger state when it is built.
        Assert.Equal((typeof(NetworkSetupManualViewModel), (string)null), Assert.Single(_navigation.Forward));
        var manual = Track(new NetworkSetupManualViewModel(_navigation, _service));
        Assert.Equal(ssid ?? string.Empty, manual.NetworkName);
        Assert.Equal(expectedAuthentication, manual.SelectedNetworkAuthentication);
        Assert.Equal(expectedEncryption, manual.SelectedEncryption);
        // The selected key must be one of the choices the page offers.
        Assert.Contains(manual.NetworkAuthentications, a => a.Key == manual.SelectedNetworkAuthentication);
    }

    /// <summary>
    /// Wraps the first ns1 element inside the SOAP Body in '&gt;' and '&lt;':
    /// "&lt;SOAP-ENV:Body&gt;&lt;ns1:get_network_setting&gt;" gives "&gt;get_network_setting&lt;";
    /// with no match the result is "&gt;&lt;".
    /// </summary>
    private static string Operation(string body) => $">{Regex.Match(body, @"<SOAP-ENV:Body><ns1:(\w+)").Groups[1].Value}<";

    /// <summary>
    /// The list both keeps each recipient strongly referenced and lists them for Dispose to
    /// unregister.
    /// </summary>
    private T Track<T>(T recipient) where T : class
    {
        _recipients.Add(recipient);
        return recipient;
    }

    /// <summary>
    /// Loopback stand-in of the device's SOAP endpoint: records each request and answers
    /// "&lt;operation&gt;Response" in the operation's namespace with Result; a login gets the token
    /// "token-&lt;userid&gt;", get_network_setting the wireless LAN mode OFF.
    /// </summary>
    private sealed class DeviceEndpoint : IDisposable
    {
        private readonly HttpListener _listener = new();

        public DeviceEndpoint()
        {
            // The port is taken before the prefix is added; HttpListener needs the trailing slash.
            BaseUrl = $"http://127.0.0.1:{DamServer.Server.FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Serve runs on the thread pool and is never awaited; Dispose ends it.
            Task.Run(Serve);
        }

        public string BaseUrl { get; }
        /// <summary>
        /// Placed in the result element of every answer.
        /// </summary>
        public string Result { get; set; } = "SUCCESS";
        /// <summary>
        /// Appended under a lock from Serve before the reply is written, so a request is always
        /// recorded by the time its awaited service call returns.
        /// </summary>
        public List<(string Path, string Body)> Requests { get; } = new();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Close makes this throw, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (Requests)
                {
                    Requests.Add((context.Request.Url!.AbsolutePath, body));
                }
                var name = Regex.Match(body, @"<SOAP-ENV:Body><ns1:(\w+)").Groups[1].Value;
                // The answer reuses this namespace so the service finds its reply elements.
                var ns = Regex.Match(body, @"xmlns:ns1=""([^""]+)""").Groups[1].Value;
                // The service reads the answer's elements by these prefixes.
                var p = ns.Split('/').Last() switch
                {
                    "authentication_authorization" => "kmauth",
                    "device_setting" => "kmdevset",
                    _ => "kmdevctrl"
                };
                // The login echoes the user id into the token, e.g. userid Admin gives
                // token-Admin; operations not listed get only a result.
                var extra = name switch
                {
                    "login_system" => $"<{p}:usertoken><{p}:encode>NONE</{p}:encode><{p}:token>token-{Regex.Match(body, "<ns1:userid>([^<]*)<").Groups[1].Value}</{p}:token></{p}:usertoken>",
                    "get_network_setting" => $"<{p}:information><{p}:wireless_lan><{p}:wireless_lan_mode>OFF</{p}:wireless_lan_mode></{p}:wireless_lan></{p}:information>",
                    "create_wifi_access_point_enumeration" => $"<{p}:enumeration>1</{p}:enumeration>",
                    _ => ""
                };
                // A request whose namespace ends in device_setting gets, for example,
                // "<kmdevset:set_network_settingResponse><kmdevset:result>SUCCESS</kmdevset:result>...".
                var answer = $"<?xml version=\"1.0\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:{p}=\"{ns}\"><SOAP-ENV:Body>" +
                             $"<{p}:{name}Response><{p}:result>{Result}</{p}:result>{extra}</{p}:{name}Response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/soap+xml";
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and frees the context for the next request.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, so Serve returns.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
