/*
 * Builds the install plan for the device picked earlier in the setup flow and shares it with other
 * view models through messages. The constructor gets the selected device by request message,
 * registers reply handlers, then loads the recommended components asynchronously. The components
 * are filtered by language and ARM64 support, sorted by type, and turned into three parallel
 * lists: install operations, plain display names, and display names with a pending status.
 * IsLoading turns false once the lists are filled. The commands go forward, skip to completion
 * with a failure flag, or go back and unregister the handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Services;
using EasySetup.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace EasySetup.ViewModels
{
    public partial class DriverInstallationViewModel : ObservableRecipient
    {
        private readonly INavigationService _navigationService;
        private readonly BaseDataService _basedataService;
        /// <summary>
        /// Holds display names only, in the same order as ComponentNames and OperationList.
        /// </summary>
        public ObservableCollection<ComponentViewModel> ListNames { get; set; } = new ObservableCollection<ComponentViewModel>();

        [ObservableProperty]
        private Device _deviceInfo = new Device();

        [ObservableProperty]
        private bool _isUseHostName = false;

        [ObservableProperty]
        private bool _isLoading = true;

        [ObservableProperty]
        private bool _isInstalled = true;

        /// <summary>
        /// Starts as the Description attribute text of INSTALLED, or the enum name if it has none.
        /// </summary>
        [ObservableProperty]
        private string _installationStatusLabel = GetEnumDescription(InstallationStatus.INSTALLED);

        [ObservableProperty]
        private List<ComponentViewModel> _componentNames = new List<ComponentViewModel>();

        /// <summary>
        /// Holds one INSTALL operation per kept component. It is the list returned to
        /// OperationListRequestMessage requesters.
        /// </summary>
        public List<Operation> OperationList = new List<Operation>();

        public DriverInstallationViewModel(INavigationService navigationService, BaseDataService basedataService)
        {
            _navigationService = navigationService;
            _basedataService = basedataService;

            // LoadData is async void, so the constructor returns before the components are loaded,
            // and the lists may still be empty when other code reads them.
            LoadData();

        }

        [RelayCommand]
        public void GoNext()
        {
            _navigationService.NavigateTo(typeof(DriverInstallationStatusViewModel), "");
        }

        [RelayCommand]
        public void GoSkip()
        {
            _navigationService.NavigateTo(typeof(SetupCompleteViewModel), "SetupCompleteStep");
            // Sent with true after navigating, so the completion step is told that installation
            // was skipped.
            WeakReferenceMessenger.Default.Send(new InstallationCompleteWithFailureMessage(true));
        }

        [RelayCommand]
        public void GoBack()
        {
            _navigationService.NavigateBack("Back");
            // Stops this instance from answering the component, operation and hostname requests
            // after leaving the page.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        [RelayCommand]
        public void UseHostNameAsPort()
        {
            Log.Debug($"IsUseHostname: {this.IsUseHostName}");
        }

        private async void LoadData()
        {
            // The device must be fetched first, because the component lookup uses DeviceInfo.Name
            // and DeviceInfo.IsJapanese.
            RequestDeviceInfo();
            RegisterMessengers();
            await CheckIfComponentsInstalledAsync();
        }

        private void RegisterMessengers()
        {
            // The static lambdas receive the recipient as r, so the handlers capture no reference
            // to this.
            WeakReferenceMessenger.Default.Register<DriverInstallationViewModel, ComponentsListRequestMessage>(this,
             static (r, m) =>
             m.Reply(r.ComponentNames));

            WeakReferenceMessenger.Default.Register<DriverInstallationViewModel, OperationListRequestMessage>(this,
           static (r, m) =>
           m.Reply(r.OperationList));

            WeakReferenceMessenger.Default.Register<DriverInstallationViewModel, UseHostnameAsPortRequestMessage>(this,
            static (r, m) =>
            m.Reply(r.IsUseHostName));
        }

        private void RequestDeviceInfo()
        {
            DeviceInfo = WeakReferenceMessenger.Default.Send<SelectedDeviceRequestMessage>().Response;
        }

        /// <summary>
        /// Reads the DescriptionAttribute on the enum's field. For example, if INSTALLED has no
        /// attribute, the result is "INSTALLED".
        /// </summary>
        private static string GetEnumDescription(Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());
            var attributes =
                fi.GetCustomAttributes(
                    typeof(System.ComponentModel.DescriptionAttribute),
                    false) as System.ComponentModel.DescriptionAttribute[];

            if (attributes != null && attributes.Any())
            {
                return attributes.First().Description;
            }

            return value.ToString();
        }

        private async Task CheckIfComponentsInstalledAsync()
        {
            List<Component> listRecommendedComponents = await _basedataService.RetrieveRecommendedComponents(DeviceInfo.Name);
            // Japanese devices drop the first driver that is not Japanese, and First throws if
            // there is none. Other devices drop the single Japanese component, and SingleOrDefault
            // throws if more than one is Japanese.
            if (DeviceInfo.IsJapanese)
            {
                listRecommendedComponents.Remove(listRecommendedComponents.First(s => s.IsDriver && s.IsJapanese == false));
            }
            else
            {
                if (listRecommendedComponents.SingleOrDefault(s => s.IsJapanese) != null)
                {
                    listRecommendedComponents.Remove(listRecommendedComponents.SingleOrDefault(s => s.IsJapanese));
                }
            }

            if (SystemUtil.IsARM64)
            {
                // On ARM64, only components marked IsArmSupported are kept.
                listRecommendedComponents.RemoveAll(w => w.IsArmSupported == false);
            }
            // List.Sort is not stable, so components of the same Type may end up in any order.
            listRecommendedComponents.Sort((a, b) => a.Type.CompareTo(b.Type));

            foreach (var component in listRecommendedComponents)
            {
                var componentName = ComponentNameToResource(component);
                Log.Debug($"{componentName}");
                // Each operation starts as INSTALLING, while the matching ComponentNames entry
                // shows PENDING.
                OperationList.Add(new Operation
                {
                    Type = OperationType.INSTALL,
                    Device = DeviceInfo,
                    Component = component,
                    Status = OperationStatus.INSTALLING
                });

                ListNames.Add(new ComponentViewModel()
                {
                    DisplayName = componentName
                });

                ComponentNames.Add(new ComponentViewModel()
                {
                    ComponentInstallIcon = OperationStatus.PENDING,
                    DisplayName = componentName
                });
            }

            IsLoading = false;
        }

        /// <summary>
        /// The replacements are case-sensitive. For example, a printer named "ABCDRIVER" becomes
        /// "ABC" after Replace and Trim, and is then formatted into PRINTER_DRIVER_KX. A null
        /// component, or any other type, gives an empty string.
        /// </summary>
        private string ComponentNameToResource(Component component)
        {
            string resourceString = string.Empty;

            if (component != null)
            {
                if (component.Type == ComponentType.PRINTER)
                {
                    resourceString = String.Format(Resource.PRINTER_DRIVER_KX, component.Name.Replace("DRIVER", " ").Trim());
                }
                else if (component.Type == ComponentType.SCANNER)
                {
                    resourceString = String.Format(Resource.SCANNER_DRIVER_TWAIN, component.Name.Replace("Driver", " ").Replace("Jalrovik", " ").Trim());
                }
                else if (component.Type == ComponentType.UTIL)
                {
                    resourceString = component.Name;
                }
            }

            return resourceString;
        }
    }
}
