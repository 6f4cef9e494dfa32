/*
 * Runs the device-discovery step of a setup wizard and lets the user pick a device from the
 * results. Discovery first runs Wi-Fi Direct discovery to completion and then network discovery
 * with the current SNMP settings. Each device found is added on the UI dispatcher to a full list
 * and to a filtered list narrowed by a search key. Picking a device starts a download of its image
 * and then leads to network setup or driver installation, depending on Wi-Fi support. A static
 * cancellation source shared by both discovery passes is cancelled when leaving the step, while a
 * semaphore keeps runs from overlapping and messenger registrations let other view models start
 * discovery or query state.
 */
using Columbus;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Services;
using EasySetup.Views;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Columbus.Models;
using DAMConnector;
using Environment = System.Environment;
using Dasync.Collections;

namespace EasySetup.ViewModels
{
    public partial class DeviceDiscoveryViewModel : ObservableRecipient
    {

        private readonly INavigationService _navigationService;
        private readonly INetworkDiscoveryService _networkDiscoveryService;
        private readonly IWifiDirectDiscoveryService _wifiDirectDiscoveryService;
        private readonly BaseDataService _dataService;
        private readonly IWifiSettingService _wifiSettingService;
        private readonly IWiredLANService _wiredLANService;
        /// <summary>
        /// DeviceList holds every device found in the current run, and FilteredDeviceList holds
        /// what matches the search key; when not searching, both hold the same devices.
        /// </summary>
        public readonly ObservableCollection<Device> DeviceList = new ObservableCollection<Device>();
        public ObservableCollection<Device> FilteredDeviceList { get; set; } = new ObservableCollection<Device>();
        [ObservableProperty] private bool _isLoading = false;
        [ObservableProperty] private bool _isSearching = false;
        [ObservableProperty] private bool _isErrorState = false;
        [ObservableProperty] private string _searchKey = "";

        /// <summary>
        /// Single-permit lock, so a second DiscoverDevices call waits until the running one
        /// releases it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _discoveryLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static, so every instance shares it; both discovery passes read its token, and
        /// DiscoverDevices swaps in a fresh source at the start of each run.
        /// </summary>
        private static CancellationTokenSource cancellationSource = new CancellationTokenSource();

        public Device DeviceSelected = new Device();
        /// <summary>
        /// Settings passed to network discovery until the SNMP dialog returns new ones.
        /// </summary>
        private SNMPSettings _snmpSettings = new SNMPSettings { ReadCommunity = "public", Version = "v1v2", Hash = "sha512", Encryption = "aes" };

        public DeviceDiscoveryViewModel(INavigationService navigationService, INetworkDiscoveryService networkDiscoveryService, IWifiDirectDiscoveryService wifiDirectDiscoveryService, BaseDataService dataService, IWifiSettingService wifiSettingService, IWiredLANService wiredLANService)
        {
            RegisterMessengers();
            _dataService = dataService;
            _navigationService = navigationService;
            _networkDiscoveryService = networkDiscoveryService;
            _wifiDirectDiscoveryService = wifiDirectDiscoveryService;
            _wifiSettingService = wifiSettingService;
            _wiredLANService = wiredLANService;
        }

        [RelayCommand]
        private async void GoNext()
        {
            if (DeviceSelected.IsWifiSupported)
            {
                _wifiSettingService.CurrentSSIDFromPC = await _wifiSettingService.FetchWirelessNetworkFromClientPC();
                await _wifiSettingService.SaveCurrentWifiProfile();
                if (!string.IsNullOrEmpty(_wifiSettingService.CurrentSSIDProfileFromPC))
                {
                    _wiredLANService.CurrentSSIDProfileFromPC = _wifiSettingService.CurrentSSIDProfileFromPC;
                }
                await _wifiSettingService.RetrieveWifiDirectIPAddress(false);
                if (!string.IsNullOrEmpty(_wifiSettingService.CurrentSSIDFromPC))
                {
                    _navigationService.NavigateTo(typeof(NetworkSetupViewModel), "NetworkSetupStep");
                    WeakReferenceMessenger.Default.Send(new StartNetworkSetupMessage());
                }
                else
                {
                    _navigationService.NavigateTo(typeof(NetworkSetupAPListViewModel), "NetworkSetupStep");
                    WeakReferenceMessenger.Default.Send(new HostPCNotConnectedToAPMessage());
                }
                // This view model stops answering Wi-Fi status requests with false once the Wi-Fi
                // path is taken.
                WeakReferenceMessenger.Default.Unregister<WifiStatusRequestMessage>(this);
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new DisableStepMessage("NetworkSetupStep"));
                _navigationService.NavigateTo(typeof(DriverInstallationViewModel), "DriverInstallationStep");
            }
            // Cancelling here stops any discovery still streaming results, because both passes use
            // this shared token.
            cancellationSource.Cancel();
        }

        [RelayCommand]
        private void GoBack()
        {
            _navigationService.NavigateBack("LicenseAgreementStep");
            // Drops every registration, including StartDiscoveryMessage, so this instance no
            // longer reacts to messages after going back.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            cancellationSource.Cancel();
        }

        /// <summary>
        /// The CanExecute check calls OnSearching, which switches search mode on as a side effect
        /// each time it is evaluated.
        /// </summary>
        [RelayCommand(CanExecute = nameof(OnSearching))]
        public void SearchingDevices()
        {
            var filteredList = DeviceList.Where(element => element.Name.Contains(SearchKey, StringComparison.OrdinalIgnoreCase) || element.Address.Contains(SearchKey, StringComparison.OrdinalIgnoreCase) || element.ConnectionType.ToString().Contains(SearchKey, StringComparison.OrdinalIgnoreCase)).ToList();
            // Refills the same collection instead of replacing it, so the FilteredDeviceList
            // object stays the same.
            FilteredDeviceList.Clear();
            foreach (var device in filteredList)
            {
                FilteredDeviceList.Add(device);
            }
        }

        [RelayCommand]
        public void CancelSearch()
        {
            // Leaving search mode puts every discovered device back into the filtered list.
            IsSearching = false;
            FilteredDeviceList.Clear();
            foreach (var device in DeviceList)
            {
                FilteredDeviceList.Add(device);
            }
        }

        [RelayCommand]
        public void SelectedDevice(Device device)
        {
            DeviceSelected = device;
            // Not awaited, so navigation starts while the image may still be downloading;
            // TempImage is set later on whatever DeviceSelected is at that time.
            HandleDownloadOfDeviceImage(device);
            Log.Information("Selected device: " + DeviceSelected.Name);
            Log.Information("DeviceSelected.Address: " + DeviceSelected.Address);
            GoNext();
        }

        [RelayCommand]
        public async void DiscoverDevices()
        {
            try
            {
                // Passes run one after the other: Wi-Fi Direct discovery ends before network
                // discovery begins. Task.Run keeps the enumeration off the UI thread.
                await _discoveryLock.WaitAsync();
                IsErrorState = false;
                DeviceList.Clear();
                FilteredDeviceList.Clear();
                IsLoading = true;
                // A new source means a Cancel from an earlier run does not stop this one.
                cancellationSource = new CancellationTokenSource();
                await Task.Run(() => WiFiDirectDiscovery());
                await Task.Run(() => NetworkDiscovery());
            }
            catch(Exception ex)
            {
                // Failures are only logged; the finally block still clears loading and releases
                // the lock.
                Log.Error("Error occurred while discovering devices: " + ex.Message);
            }
            finally
            {
                // A run ends its loading state whether it finished or failed. The error state is
                // shown only when nothing was found and the run was not cancelled. A cancelled run
                // leaves it false.
                IsLoading = false;
                if (FilteredDeviceList.Any() == false && DeviceList.Any() == false && cancellationSource.IsCancellationRequested == false)
                {
                    IsErrorState = true;
                }
                _discoveryLock.Release();
            }
        }

        [RelayCommand]
        public void CancelDiscovery()
        {
            DeviceList.Clear();
            FilteredDeviceList.Clear();
            IsErrorState = false;
            IsLoading = false;
            cancellationSource.Cancel();
        }

        [RelayCommand]
        public async void ShowSNMPSettings()
        {
            SNMPSettingsDialog view = new SNMPSettingsDialog
            {
                DataContext = new SNMPSettingsViewModel(_snmpSettings)
            };
            // The dialog edits a copy held by its view model; a null result leaves settings and
            // discovery untouched.
            var result = await DialogHost.Show(view, "MainDialog");
            if (result != null)
            {
                _snmpSettings = (SNMPSettings)result;
                // Cancel first, so the new run, which waits on the lock, starts only after the old
                // run has stopped and released it.
                CancelDiscoveryCommand.Execute(null);
                DiscoverDevicesCommand.Execute(null);
            }
        }

        private void RegisterCanceledToken()
        {
            // Replaces the shared source with a new one that has not been cancelled.
            cancellationSource = new CancellationTokenSource();
        }

        private bool OnSearching()
        {
            // Both turns search mode on and allows the command, so it always returns true.
            IsSearching = true;
            return IsSearching;
        }

        private string GetEnumDescription(Enum value)
        {
            // Uses reflection to find the enum field and returns the text of its Description
            // attribute, or the plain member name when it has none.
            FieldInfo fi = value.GetType().GetField(value.ToString());
            DescriptionAttribute[] attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
            if (attributes != null && attributes.Any())
            {
                return attributes.First().Description;
            }
            return value.ToString();
        }
        /// <summary>
        /// These are built from the static ImagePath declared further down, which is already set
        /// because static fields are initialised before instance fields.
        /// </summary>
        private readonly string _wifiDirectIcon = ImagePath + "/btn_ico_setup_wifi_using_wifi_direct.svg";
        private readonly string _lanIcon = ImagePath + "/btn_ico_setup_wifi_using_wired_lan.svg";
        /// <summary>
        /// Each streamed device is tagged as LAN and added on the UI thread. Dispatcher.Invoke
        /// blocks, so the next device is read only after the UI update. While searching, the search
        /// is re-run so the filtered list keeps the key.
        /// </summary>
        private async Task NetworkDiscovery()
        {
            await _networkDiscoveryService.Discover(_snmpSettings, cancellationSource.Token).ForEachAsync(device =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    device.ConnectionTypeImage = _lanIcon;
                    device.ConnectionType = GetEnumDescription(ConnectionType.LAN);
                    DeviceList.Add(device);
                    if (IsSearching == false)
                    {
                        FilteredDeviceList.Add(device);
                    }
                    else
                    {
                        SearchingDevices();
                    }
                }));
            });
        }

        private static readonly string ImagePath = @"/EasySetup;component/Resources/Images";

        private async Task WiFiDirectDiscovery()
        {
            // Same as network discovery, but tagged as Wi-Fi Direct.
            await _wifiDirectDiscoveryService.Discover(cancellationSource.Token).ForEachAsync(device =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    device.ConnectionTypeImage = _wifiDirectIcon;
                    device.ConnectionType = GetEnumDescription(ConnectionType.WIFIDIRECT);
                    DeviceList.Add(device);
                    // Checked after adding to DeviceList, so a device that arrives after
                    // cancelling is kept in the full list but not shown in the filtered list.
                    if(cancellationSource.Token.IsCancellationRequested == true)
                    {
                        return;
                    }
                    else if(IsSearching == false)
                    {
                        FilteredDeviceList.Add(device);
                    }
                    else
                    {
                        SearchingDevices();
                    }
                }));
            });
        }

        private async Task HandleDownloadOfDeviceImage(Device device)
        {
            string[] args = Environment.GetCommandLineArgs();
            // With the "-local" argument, no download happens and TempImage is left unchanged.
            bool isUseLocalData = args.Contains("-local");
            if (isUseLocalData == false)
            {
                var fileName = "image.png";
                // Fixed folder and file name, so each selection replaces the previous image; the
                // old file is deleted first.
                var path = Path.Combine(Path.GetTempPath(), "Jalrovik", "Images");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                var fullPath = Path.Combine(path, fileName);
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                // The HTTP handler comes from NetworkService for the image URL, and the download
                // cannot be cancelled.
                DownloadService downloader = new DownloadService(device.Image, fullPath, await NetworkService.GetHttpClientHandler(device.Image));
                await downloader.StartDownload(CancellationToken.None);
                DeviceSelected.TempImage = fullPath;
            }
        }

        private void HandleDiscoveryMessage()
        {
            Log.Information("Discovery");
            // DiscoverDevices is async void, so the message handler returns right away.
            DiscoverDevices();
        }

        // Register Messenger Object and parameters function section
        public void RegisterMessengers()
        {
            WeakReferenceMessenger.Default.Register<DeviceDiscoveryViewModel, StartDiscoveryMessage>(this, (r, m) => r.HandleDiscoveryMessage());
            // Replies with the current selection, which is an empty Device until one is picked.
            WeakReferenceMessenger.Default.Register<DeviceDiscoveryViewModel, SelectedDeviceRequestMessage>(this, (r, m) => m.Reply(r.DeviceSelected));
            // Answers false until GoNext or GoBack removes this registration.
            WeakReferenceMessenger.Default.Register<DeviceDiscoveryViewModel, WifiStatusRequestMessage>(this, (r, m) => m.Reply(false));
        }
    }
}
