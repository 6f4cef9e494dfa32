/*
 * Drives a wizard step where the user picks one device model from the selected driver's model
 * list. A SelectedDriverMessage fills Devices, which DevicesToDisplay either shares or replaces
 * with a filtered copy during a search. Picking a device enables Next, which switches the wizard
 * to OS selection and broadcasts the device. Back, Cancel and a matching ResetViewModelMessage
 * return the step to its empty state through ResetViewModel.
 */
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Utils;
using DriverDistributor.Common.ViewModels;
using DriverDistributor.Creator.Services;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DriverDistributor.Creator.ViewModels
{
    public class DeviceSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only to turn each model name into an image URL when a driver arrives.
        /// </summary>
        private readonly DAMDriverRetrieverService driverRetrieverService;
        private ObservableCollection<DeviceViewModel> devices = new ObservableCollection<DeviceViewModel>();
        public ObservableCollection<DeviceViewModel> Devices
        {
            get => devices;
            set => Set(DEVICES_PROPERTY_NAME, ref devices, value);
        }
        private const string DEVICES_PROPERTY_NAME = nameof(Devices);


        private ObservableCollection<DeviceViewModel> devicesToDisplay;
        public ObservableCollection<DeviceViewModel> DevicesToDisplay
        {
            // Falls back to Devices and stores it, so until a search runs both properties refer to
            // the same collection instance.
            get => devicesToDisplay = devicesToDisplay ?? Devices;
            set => Set(DEVICES_TO_DISPLAY_PROPERTY_NAME, ref devicesToDisplay, value);
        }
        private const string DEVICES_TO_DISPLAY_PROPERTY_NAME = nameof(DevicesToDisplay);

        public const string SelectedDevicePropertyName = "SelectedDevice";
        
        private DeviceViewModel selectedDevice = null;
        public DeviceViewModel SelectedDevice
        {
            get { return this.selectedDevice; }

            // Raising IsNextButtonEnabled here keeps the bound Next button in step, because that
            // property is computed from SelectedDevice and has no setter of its own.
            set
            {
                Set(SelectedDevicePropertyName, ref this.selectedDevice, value);
                RaisePropertyChanged(IsNextButtonEnabledPropertyName);
            }
        }

        public const string IsNextButtonEnabledPropertyName = "IsNextButtonEnabled";
        public bool IsNextButtonEnabled => SelectedDevice != null;

        public const string SelectedDriverPropertyName = "SelectedDriver";
        
        private Driver selectedDriver = null;
        public Driver SelectedDriver
        {
            get { return this.selectedDriver; }

            set { Set(SelectedDriverPropertyName, ref this.selectedDriver, value); }
        }

        public const string SearchKeywordPropertyName = "SearchKeyword";
        private string searchKeyword = null;
        public string SearchKeyword
        {
            get => searchKeyword;
            set => Set(SearchKeywordPropertyName, ref searchKeyword, value);
        }

        private RelayCommand prevCommand;
        public RelayCommand PrevCommand => prevCommand ?? (prevCommand = new RelayCommand(PrevCommand_Execute, false));

        private void PrevCommand_Execute()
        {
            // Requests the page change first, then clears state, so the brand step is shown and
            // this step is empty if the user comes back.
            Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.BrandSelection));
            ResetViewModel();
        }

        /// <summary>
        /// When DevicesToDisplay is the same instance as Devices, its Clear does nothing more;
        /// after a search it is a separate filtered copy and needs clearing too.
        /// </summary>
        private void ResetViewModel()
        {
            SearchKeyword = string.Empty;
            Devices.Clear();
            DevicesToDisplay.Clear();
            SelectedDriver = null;
            SelectedDevice = null;
        }

        private RelayCommand nextCommand;
        public RelayCommand NextCommand => nextCommand ?? (nextCommand = new RelayCommand(NextCommand_Execute, false));

        private void NextCommand_Execute()
        {
            var selectedPrinter = new Printer()
            {
                Name = SelectedDevice.Name,
                Image = SelectedDevice.Image,
            };

            // The page switch is sent before the device, so the OS selection step is requested
            // first and then receives the chosen device.
            Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.OsSelectionView));
            SendSelectedDeviceMessage(SelectedDevice);
        }

        private RelayCommand<DeviceViewModel> selectDeviceCommand;
        public RelayCommand<DeviceViewModel> SelectDeviceCommand =>
            selectDeviceCommand ?? (selectDeviceCommand = new RelayCommand<DeviceViewModel>(SelectDevice_Execute, false));

        /// <summary>
        /// The loop runs over Devices rather than DevicesToDisplay; a filtered list holds the same
        /// DeviceViewModel objects, so earlier highlights inside or outside the current filter are
        /// cleared.
        /// </summary>
        private void SelectDevice_Execute(DeviceViewModel device)
        {
            
            // With nothing selected yet, no device can be highlighted, so the scan is skipped.
            if (SelectedDevice != null)
            {
                foreach (var _device in Devices.Where(d => d.IsSelected))
                {
                    _device.IsSelected = false;
                }
            }
            SelectedDevice = device;
            device.IsSelected = true;
        }      

        private RelayCommand<string> searchCommand;
        public RelayCommand<string> SearchCommand =>
            searchCommand ?? (searchCommand = new RelayCommand<string>(SearchDevice_Execute, false));

        /// <summary>
        /// Matching is a case-insensitive substring test: keyword "Pro 4" becomes "pro 4" and
        /// matches "Office Pro 400". An empty keyword matches every device.
        /// </summary>
        private void SearchDevice_Execute(string keyword)
        {
            var searchKeyword = keyword.ToLower();

            var devices = Devices.Where(d => d.Name.ToLower().Contains(searchKeyword));
            // A new collection replaces DevicesToDisplay, so Devices itself is never filtered and
            // stays available for the next search or a cancel.
            DevicesToDisplay = new ObservableCollection<DeviceViewModel>(devices);
        }

        private RelayCommand cancelSearchCommand;
        public RelayCommand CancelSearchCommand => cancelSearchCommand ?? (cancelSearchCommand = new RelayCommand(CancelSearchCommand_Execute, false));
        private void CancelSearchCommand_Execute()
        {
            // Restores the shared instance, which shows the full list again.
            DevicesToDisplay = Devices;
        }

        private RelayCommand cancelCommand;

        public RelayCommand CancelCommand => cancelCommand ?? (cancelCommand = new RelayCommand(CancelButton_Execute, false));

        private async void CancelButton_Execute()
        {
            var result = await DialogUtility.Show(Resource.CLOSE, Resource.CLOSE_DIALOG_MESSAGE, MessageDialogIconEnum.Confirm, MessageDialogButtonEnum.YesCancel);
            // Any answer other than Resource.YES leaves the dialog open and the state untouched.
            if (result == Resource.YES)
            {
                // The dialog closes before the reset, so the view stops showing this step before
                // its lists are emptied.
                DialogHost.Close("MainDialog");
                ResetViewModel();
            }
        }

        public DeviceSelectionViewModel(DAMDriverRetrieverService driverRetrieverService)
        {
            this.driverRetrieverService = driverRetrieverService;

            // Registration uses the shared Messenger.Default, so this instance receives messages
            // sent from anywhere in the application.
            RegisterMessages();
        }

        private void RegisterMessages()
        {
            Messenger.Default.Register<SelectedDriverMessage>(this, HandleSelectedDriverMessage);
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        private void HandleSelectedDriverMessage(SelectedDriverMessage message)
        {
            // Old devices and the old selection are cleared first, so a new driver never shows
            // models from the previous one.
            Devices.Clear();
            DevicesToDisplay.Clear();
            SelectedDriver = message.Driver;
            SelectedDevice = null;
            if (message.Driver != null)
            {
                foreach (var model in message.Driver.Models)
                {
                    // The image URL is looked up for every model, including those filtered out
                    // just below.
                    var imageURL = driverRetrieverService.GetActualImageURL(model);
                    // Models whose name contains "universal print" in any letter case are left out
                    // of the list.
                    if (!model.ToLower().Contains("universal print"))
                    {
                        Devices.Add(new DeviceViewModel()
                        {
                            Name = model,
                            Image = imageURL,
                        });
                    }
                }
                // Resets any filtered view to the full, newly filled list; for a null driver the
                // lists stay empty.
                DevicesToDisplay = Devices;
            }
        }

        public void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            // Every view model receives the same message type, so only a reset addressed to this
            // view model's name is handled.
            if (message.ViewModelName != ViewModelName.DeviceSelectionViewModel) return;

            ResetViewModel();
        }


        private void SendSelectedDeviceMessage(DeviceViewModel device)
        {
            // Sends the DeviceViewModel object itself, not a copy of its name and image.
            Messenger.Default.Send(new SelectedDeviceMessage(device));
        }
    }
}
