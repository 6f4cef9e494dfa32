using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Net;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Dasync.Collections;
using EasySetup.Exceptions;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Services;
using EasySetup.ViewModels;
using Xunit;

namespace EasySetup.Tests;

/// <summary>
/// These tests share the messenger, the working directory and the thread culture, so they run alone.
/// </summary>
[CollectionDefinition(nameof(WizardJobsCollection), DisableParallelization = true)]
public class WizardJobsCollection { }

/// <summary>
/// The jobs of the licence, device discovery, SNMP, driver selection and setup complete pages, through
/// the services as App joins them, with the DAM stand-in on loopback.
/// </summary>
[Collection(nameof(WizardJobsCollection))]
public class DiscoveryAndSelectionTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, deleted in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("easysetup-").FullName;
    private readonly int _port = DamServer.Server.FreePort();
    private readonly HttpListener _server;
    private readonly DAMService _dam;
    private readonly Navigation _navigation = new();
    private readonly List<object> _recipients = new();

    public DiscoveryAndSelectionTests()
    {
        // Only ModelA is marked for Easy Setup, so it is the only model expected. rwaSupport
        // becomes IsRWASupported.
        Asset("images/S1/ModelA.png", new { seriesName = "S1", type = "PRINTER", hardwareId = "H1", easySetupSupport = "true", rwaSupport = "true" });
        Asset("images/S1/ModelB.png", new { seriesName = "S1", type = "PRINTER", hardwareId = "H2" });
        // For a PRINTER model only KX DRIVER and Remote Work Assistant are expected. The SCANNER
        // package and the UTIL entries marked isSelected are left out, and RWA is added although
        // isSelected is false.
        Asset("components/S1/kx.exe", new { name = "KX DRIVER", type = "PRINTER", isSelected = "true", isArmSupported = "true" });
        Asset("components/S1/twain.exe", new { name = "TWAIN Driver", type = "SCANNER", isSelected = "true", isArmSupported = "true" });
        Asset("components/S1/rwa.zip", new { name = "Remote Work Assistant", type = "UTIL", isSelected = "false", isArmSupported = "true" });
        Asset("components/S1/monitor.exe", new { name = "Status Monitor", type = "UTIL", isSelected = "false", isArmSupported = "true" });
        Asset("components/S1/manual.pdf", new { name = "Manual", type = "UTIL", isSelected = "true", isArmSupported = "true" });
        _server = DamServer.Server.Start(_folder, _port, null, null);
        // As App sets it, with the address that "-dam" gives.
        _dam = new DAMService { Server = new DAMServer { Name = "Market Server", Address = $"http://127.0.0.1:{_port}/", ImagesFolder = "images" } };
    }

    public void Dispose()
    {
        // WeakReferenceMessenger.Default is shared by these tests, so every tracked recipient is
        // unregistered.
        _recipients.ForEach(WeakReferenceMessenger.Default.UnregisterAll);
        // Discovery reads these variables, so they are cleared for the next test.
        Environment.SetEnvironmentVariable("COLUMBUS_DEVICES", null);
        Environment.SetEnvironmentVariable("MANAGEDNATIVEWIFI_NETWORKS", null);
        _server.Close();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task DamModelsAreTheImagesMarkedForEasySetup()
    {
        var model = Assert.Single(await _dam.RetrieveModels());

        Assert.Equal(("ModelA", "S1", "H1", DeviceType.PRINTER, true), (model.Name, model.Series, model.HardwareId, model.Type, model.IsRWASupported));
        Assert.Equal($"http://127.0.0.1:{_port}/images/S1/ModelA.png", model.Image);
    }

    [Fact]
    public async Task RecommendedComponentsFromDamAddRemoteWorkAssistantAndFollowTheDeviceType()
    {
        var components = await _dam.RetrieveRecommendedComponents("ModelA");

        Assert.Equal(new[] { "KX DRIVER", "Remote Work Assistant" }, components.Select(c => c.Name));
        Assert.Equal($"http://127.0.0.1:{_port}/components/S1/kx.exe", components[0].PackageUrl);
        // An unknown model throws rather than returning an empty list.
        await Assert.ThrowsAsync<ModelNotFoundException>(() => _dam.RetrieveComponents("ModelZ"));
        // Without a Remote Work Assistant package for the series, the other recommended components still come.
        File.Delete(Path.Combine(_folder, "components", "S1", "rwa.zip"));
        // Both the package and its sidecar go, so the series has no RWA at all.
        File.Delete(Path.Combine(_folder, "components", "S1", "rwa.zip.metadata.json"));
        Assert.Equal(new[] { "KX DRIVER" }, (await _dam.RetrieveRecommendedComponents("ModelA")).Select(c => c.Name));
    }

    [Fact]
    public async Task UnreachableComponentsAreRetriedAndEachFailureIsANoticeOfTheMainWindow()
    {
        var notices = new Notices();
        // Tracked so that its registration ends with the test.
        Track(new MainViewModel(_dam) { MessageQueue = notices });
        // With no components folder, every component request fails.
        Directory.Delete(Path.Combine(_folder, "components"), true);

        await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => _dam.RetrieveComponents("ModelA"));

        // Three identical notices, one for each attempt, all with the OK action.
        Assert.Equal(Enumerable.Repeat<(object, object?)>((Resource.CANNOT_CONNECT_INTERNET, Resource.OK), 3), notices.Shown);
    }

    [Fact]
    public async Task DiscoveryThroughTheStandInsFindsNoDeviceAndShowsTheErrorState()
    {
        var viewModel = DeviceDiscovery();

        viewModel.DiscoverDevicesCommand.Execute(null);
        await Until(() => viewModel.IsErrorState);

        Assert.False(viewModel.IsLoading);
        Assert.Empty(viewModel.FilteredDeviceList);
        // Cancelling clears the error state.
        viewModel.CancelDiscoveryCommand.Execute(null);
        Assert.False(viewModel.IsErrorState);
        // A run that fails, here on a server that serves no models, ends as well and shows the error state.
        Directory.Delete(Path.Combine(_folder, "images"), true);
        viewModel.DiscoverDevicesCommand.Execute(null);
        await Until(() => viewModel.IsErrorState);
        Assert.False(viewModel.IsLoading);
    }

    [Fact]
    public async Task DiscoveryReportsTheListedDevicesWhoseModelTheServerServes()
    {
        // Fields: address, host name, model, serial number, Wi-Fi flag. ModelZ is not served and
        // must be dropped.
        Write(Path.Combine(_folder, "devices.txt"), "127.0.0.5,printer-a,ModelA,SN1,true\n127.0.0.6,printer-z,ModelZ,SN2,false\n");
        // Fields: network name, MAC. The model is the part of the name before "_".
        Write(Path.Combine(_folder, "networks.txt"), "ModelA_5,00:11:22:AA:BB:CC\nModelZ_6,00:11:22:AA:BB:DD\n");
        Environment.SetEnvironmentVariable("COLUMBUS_DEVICES", Path.Combine(_folder, "devices.txt"));
        Environment.SetEnvironmentVariable("MANAGEDNATIVEWIFI_NETWORKS", Path.Combine(_folder, "networks.txt"));
        var found = new List<Device>();

        // The two discoveries DeviceDiscoveryViewModel runs, in its order; it adds what they yield to its
        // lists on WPF's dispatcher, which is not on Linux.
        await new WifiDirectDiscoveryService(_dam).Discover().ForEachAsync(found.Add);
        await new NetworkDiscoveryService(_dam).Discover().ForEachAsync(found.Add);

        Assert.Equal(new[] { ("ModelA_5", "ModelA", "00:11:22:AA:BB:CC", "", "", true), ("127.0.0.5", "ModelA", "", "printer-a", "SN1", true) },
            found.Select(d => (d.Address, d.Name, d.MacAddress, d.HostName, d.SerialNumber, d.IsWifiSupported)));
        // The series comes from the server's model, not from the listing files.
        Assert.All(found, d => Assert.Equal("S1", d.Series));
    }

    [Fact]
    public void SearchFiltersByNameAddressOrConnectionAndCancelShowsAllAgain()
    {
        var viewModel = DeviceDiscovery();
        viewModel.DeviceList.Add(new Device { Name = "ModelA", Address = "10.0.0.5", ConnectionType = "LAN" });
        viewModel.DeviceList.Add(new Device { Name = "ModelA", Address = "DIRECT-ModelA_1", ConnectionType = "Wi-Fi Direct" });
        viewModel.SearchKey = "10.0.0";

        // As a bound control asks: CanExecute turns search mode on.
        Assert.True(viewModel.SearchingDevicesCommand.CanExecute(null));
        viewModel.SearchingDevicesCommand.Execute(null);

        Assert.True(viewModel.IsSearching);
        Assert.Equal("10.0.0.5", Assert.Single(viewModel.FilteredDeviceList).Address);
        viewModel.CancelSearchCommand.Execute(null);
        Assert.False(viewModel.IsSearching);
        // Cancel shows both devices again.
        Assert.Equal(2, viewModel.FilteredDeviceList.Count);
    }

    [Fact]
    public async Task ChoosingALanOnlyDeviceDownloadsItsImageAndGoesToDriverSelection()
    {
        var viewModel = DeviceDiscovery();
        var steps = new List<string>();
        // A LAN-only device disables the network set-up step.
        Register<DisableStepMessage>((r, m) => steps.Add(m.Step));
        var model = (await _dam.RetrieveModels()).Single();

        viewModel.SelectedDeviceCommand.Execute(model);
        // TempImage is an empty string until the download has finished.
        await Until(() => viewModel.DeviceSelected.TempImage != string.Empty);

        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "images", "S1", "ModelA.png")), File.ReadAllBytes(viewModel.DeviceSelected.TempImage));
        Assert.Equal(new[] { "NetworkSetupStep" }, steps);
        Assert.Equal((typeof(DriverInstallationViewModel), "DriverInstallationStep"), _navigation.Forward.Single());
        // The page now answers the selected-device request with the chosen model.
        Assert.Same(model, WeakReferenceMessenger.Default.Send<SelectedDeviceRequestMessage>().Response);
    }

    [Fact]
    public async Task DriverSelectionListsTheRecommendedComponentsThenNextSkipAndBack()
    {
        // The driver page asks for the selected device while it loads.
        Register<SelectedDeviceRequestMessage>((r, m) => m.Reply(new Device { Name = "ModelA" }));
        var failures = new List<bool>();
        Register<InstallationCompleteWithFailureMessage>((r, m) => failures.Add(m.Value));

        var viewModel = Track(new DriverInstallationViewModel(_navigation, _dam));
        await Until(() => !viewModel.IsLoading);

        // KX DRIVER is shown through the PRINTER_DRIVER_KX format, filled with "KX".
        Assert.Equal(new[] { string.Format(Resource.PRINTER_DRIVER_KX, "KX"), "Remote Work Assistant" }, viewModel.ListNames.Select(c => c.DisplayName));
        Assert.All(viewModel.ComponentNames, c => Assert.Equal(OperationStatus.PENDING, c.ComponentInstallIcon));
        Assert.Equal(2, WeakReferenceMessenger.Default.Send<OperationListRequestMessage>().Response.Count);
        viewModel.GoNextCommand.Execute(null);
        viewModel.GoSkipCommand.Execute(null);
        viewModel.GoBackCommand.Execute(null);
        // Next goes to the status page with an empty step name, and Skip goes to set-up complete.
        Assert.Equal(new[] { (typeof(DriverInstallationStatusViewModel), ""), (typeof(SetupCompleteViewModel), "SetupCompleteStep") }, _navigation.Forward);
        // Skip reports the installation as failed.
        Assert.Equal(new[] { true }, failures);
        Assert.Equal(new[] { "Back" }, _navigation.Back);
    }

    [Fact]
    public async Task LocalModeReadsModelsFromTheIniAndComponentsFromThePnfFiles()
    {
        var root = Path.Combine(_folder, "package");
        // ModelL is listed twice and must come back once. The ALL_FAX model must map to FOURINONE.
        Write(Path.Combine(root, "KmInstall4.ini"), "[DeviceNames]\n1=ModelL,ALL_PRT,HW1\n2=ModelL,ALL_PRT,HW1\n[DeviceNames2]\n1=ModelF,ALL_FAX,HW2\n");
        Write(Path.Combine(root, "Setup", "ModelL.png"), "png");
        // The version is the last field of "1,0,0,5", giving "5". The [Information.USB] section
        // fills ConnectionMap.
        Write(Path.Combine(root, "Drv", "KX", "KX.pnf"), "[Version]\nVersion=1,0,0,5\n[Information]\nName=\"KX DRIVER\"\nCategory=DRIVER\n[Information.USB]\nConnection=USB\n");
        // Location=JAPAN makes the component Japanese.
        Write(Path.Combine(root, "Util", "SM", "SM.pnf"), "[Version]\nVersion=2\n[Information]\nName=Status Monitor\nCategory=UTILITY\nLocation=JAPAN\n");
        // Attribute=HIDE keeps this component out of the list.
        Write(Path.Combine(root, "Util", "Hid", "Hid.pnf"), "[Version]\nVersion=3\n[Information]\nName=Quick Scan\nCategory=UTILITY\nAttribute=HIDE\n");
        Write(Path.Combine(root, "Util", "Other", "Other.pnf"), "[Version]\nVersion=4\n[Information]\nName=Manual Tool\nCategory=UTILITY\n");
        var workingDirectory = Path.Combine(root, "Setup", "bin");
        Directory.CreateDirectory(workingDirectory);
        // The working directory is process-wide, so it is restored in finally.
        var previous = Environment.CurrentDirectory;
        try
        {
            // -local reads two levels up from the working directory.
            Environment.CurrentDirectory = workingDirectory;
            var local = new LocalDataService(new KmInstallIniReaderService());

            var models = await local.RetrieveModels();
            var components = await local.RetrieveRecommendedComponents("ModelL");

            Assert.Equal(new[] { ("ModelL", DeviceType.PRINTER), ("ModelF", DeviceType.FOURINONE) }, models.Select(m => (m.Name, m.Type)));
            Assert.Equal(Path.Combine(root, "Setup", "ModelL.png"), models[0].Image);
            Assert.Equal(new[] { ("KX DRIVER", ComponentType.PRINTER, "5", false), ("Status Monitor", ComponentType.UTIL, "2", true) },
                components.OrderBy(c => c.Name).Select(c => (c.Name, c.Type, c.Version, c.IsJapanese)));
            Assert.Equal("USB", components.Single(c => c.Name == "KX DRIVER").ConnectionMap["USB"]);
            // EntryPoint is relative to the package root.
            Assert.Equal(Path.Combine("Drv", "KX", "KX.pnf"), components.Single(c => c.Name == "KX DRIVER").EntryPoint);
            await Assert.ThrowsAsync<ModelNotFoundException>(() => local.RetrieveRecommendedComponents("ModelZ"));
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void LicenceShowsTheEulaAndRegionalTextOfTheChosenLanguageThenGoesToDiscovery()
    {
        // Culture is per thread and shared with later tests, so it is put back in finally.
        var previous = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            var viewModel = new LicenseAgreementViewModel(_navigation, new RegionalLocalization());
            Assert.Contains("License_EN.rtf", viewModel.LicenseFilePath);
            Assert.Contains("Lot4_English.rtf", viewModel.LicenseFilePath);

            viewModel.SelectedLanguageValue = "de";
            viewModel.ChangeRuntimeLanguageCommand.Execute(null);
            viewModel.GoNextCommand.Execute(null);

            Assert.StartsWith(@"{\rtf1\ansi License_DE.rtf", viewModel.LicenseFilePath);
            Assert.Contains("Lot4_German.rtf", viewModel.LicenseFilePath);
            Assert.Equal((typeof(DeviceDiscoveryViewModel), "DeviceDiscoveryStep"), _navigation.Forward.Single());
            // The chosen language stays for the next licence page of the run.
            viewModel.SelectedLanguageValue = "en";
            viewModel.ChangeRuntimeLanguageCommand.Execute(null);
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = previous;
        }
    }

    [Theory]
    [InlineData("nl-NL", "DU", "Dutch")]
    [InlineData("pt-BR", "PT-BR", "Brazilian_Portuguese")]
    [InlineData("zh-CN", "SCH", "English")]
    [InlineData("zh-TW", "TCH", "English")]
    public void LicenceLanguageCodesFollowTheCulture(string culture, string eula, string lot4)
    {
        var localization = new LocalizationService();

        Assert.Equal((eula, lot4), (localization.GetEULALanguageCode(new CultureInfo(culture)), localization.GetLOT4LanguageCode(new CultureInfo(culture))));
    }

    // The dialog's own checks; the view model's validation is not run here, because it reflects over
    // its PasswordBox commands and WPF is not on Linux.
    [Theory]
    [InlineData("", true, true, false)]
    [InlineData("communauté", false, false, true)]
    [InlineData("public", true, false, false)]
    [InlineData("secret12", false, false, false)]
    public void SnmpFieldsAreRequiredAsciiAndEnabledPasswordsHaveEightCharacters(string value, bool tooShort, bool missing, bool notAscii)
    {
        // No dependency is passed because only the static validators are called.
        var viewModel = new SNMPSettingsViewModel(null) { IsAuthenticationEnabled = true, IsPrivacyEnabled = true };
        var context = new System.ComponentModel.DataAnnotations.ValidationContext(viewModel);

        // "" and "public" (6 characters) are under 8. "secret12" is exactly 8. "communauté" is
        // long enough but not ASCII.
        Assert.Equal(tooShort, SNMPSettingsViewModel.ValidateAuthMinLength(value, context) != null);
        Assert.Equal(tooShort, SNMPSettingsViewModel.ValidatePrivMinLength(value, context) != null);
        Assert.Equal(missing, SNMPSettingsViewModel.ValidateEmptyStrings(value) != null);
        Assert.Equal(notAscii, SNMPSettingsViewModel.ValidateASCII(value) != null);
        viewModel.IsAuthenticationEnabled = false;
        // With authentication off, its minimum length is not checked.
        Assert.Null(SNMPSettingsViewModel.ValidateAuthMinLength(value, context));
    }

    [Fact]
    public void SetupCompleteShowsTheDeviceAndOutcomeThenClosesTheWindow()
    {
        var device = new Device { Name = "ModelA" };
        Register<SelectedDeviceRequestMessage>((r, m) => m.Reply(device));
        var closed = 0;
        Register<CloseWindowMessage>((r, m) => closed++);

        var viewModel = Track(new SetupCompleteViewModel());
        Assert.Same(device, viewModel.DeviceInfo);
        // No page answers the Wi-Fi status after a LAN set-up.
        Assert.False(viewModel.IsConnectedToWifiIcon);
        WeakReferenceMessenger.Default.Send(new InstallationCompleteWithFailureMessage(true));
        Assert.False(viewModel.IsInstalledIcon);
        WeakReferenceMessenger.Default.Send(new InstallationCompleteWithFailureMessage(false));
        Assert.True(viewModel.IsInstalledIcon);
        // Closing must send exactly one message.
        viewModel.CloseWindowCommand.Execute(null);

        Assert.Equal(1, closed);
    }

    private DeviceDiscoveryViewModel DeviceDiscovery() =>
        // The Wi-Fi services are reached only when a Wi-Fi capable device is chosen.
        Track(new DeviceDiscoveryViewModel(_navigation, new NetworkDiscoveryService(_dam), new WifiDirectDiscoveryService(_dam), _dam, null!, null!));

    /// <summary>
    /// Recorded so that Dispose unregisters it from the shared messenger.
    /// </summary>
    private T Track<T>(T recipient) where T : class
    {
        _recipients.Add(recipient);
        return recipient;
    }

    private void Register<TMessage>(MessageHandler<object, TMessage> handler) where TMessage : class =>
        WeakReferenceMessenger.Default.Register(Track(new object()), handler);

    private void Asset(string path, object metadata)
    {
        // The asset's text is its own path, and its metadata goes to the sidecar the server reads.
        Write(Path.Combine(_folder, path), path);
        Write(Path.Combine(_folder, path + ".metadata.json"), JsonSerializer.Serialize(metadata));
    }

    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    internal static async Task Until(Func<bool> condition)
    {
        // Checks every 20 ms and fails once 10 000 ms have passed.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10000, "timed out");
            await Task.Delay(20);
        }
    }

    private sealed class Notices : MaterialDesignThemes.Wpf.ISnackbarMessageQueue
    {
        public List<(object, object?)> Shown { get; } = new();

        /// <summary>
        /// Only content and action are kept. The handler is ignored.
        /// </summary>
        public void Enqueue(object content, object? actionContent, Action? actionHandler) => Shown.Add((content, actionContent));
    }

    /// <summary>
    /// Records navigation instead of changing pages.
    /// </summary>
    internal sealed class Navigation : INavigationService
    {
        public List<(Type, string)> Forward { get; } = new();
        public List<string> Back { get; } = new();

        public void NavigateTo(Type viewModelType, string step) => Forward.Add((viewModelType, step));

        public void NavigateBack(string step) => Back.Add(step);
    }

    /// <summary>
    /// The program's localization, placed in a region that shows the regional licence (the region is
    /// read from the Windows registry, which is not here).
    /// </summary>
    private sealed class RegionalLocalization : ILocalizationService
    {
        private readonly LocalizationService _localization = new();

        /// <summary>
        /// Always true, so the regional (Lot4) licence is always shown.
        /// </summary>
        public bool IsLOT4Supported() => true;
        public void ChangeLanguage() => _localization.ChangeLanguage();
        public void ChangeLanguage(string key) => _localization.ChangeLanguage(key);
        public string GetTwoLanguageCode(CultureInfo cultureInfo) => _localization.GetTwoLanguageCode(cultureInfo);
        public string GetEULALanguageCode(CultureInfo cultureInfo) => _localization.GetEULALanguageCode(cultureInfo);
        public string GetLOT4LanguageCode(CultureInfo cultureInfo) => _localization.GetLOT4LanguageCode(cultureInfo);
        public bool CheckKCInstLanguageCode(string languageCode) => _localization.CheckKCInstLanguageCode(languageCode);
        public string GetKCInstTwoLanguageCode(string kcInstLangCode) => _localization.GetKCInstTwoLanguageCode(kcInstLangCode);
        public string GetKCInstLanguageCodeFromTwoLetterCode(string twoLetterCode) => _localization.GetKCInstLanguageCodeFromTwoLetterCode(twoLetterCode);
    }
}
