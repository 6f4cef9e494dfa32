/*
 * Drives the installation-status step of a setup wizard. On construction it pulls the selected
 * device, the component list, the operations and a hostname flag from other recipients through
 * request messages, then installs the operations one after another on the thread pool. As each
 * operation starts and finishes, its row in ComponentsList is replaced, the overall progress is
 * recomputed and failure flags build up. GoNext moves to the completion step, broadcasts whether
 * any install failed, and applies the chosen post-install settings to the printer whose name was
 * captured when its driver installed.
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

namespace EasySetup.ViewModels
{
    public partial class DriverInstallationStatusViewModel : ObservableRecipient
    {
        private readonly INavigationService _navigationService;
        private readonly IInstallationService _installationService;
        private readonly IPrinterService _printerService;

        /// <summary>
        /// Status of the operation currently shown: set from the operation before its install
        /// starts and from the install result afterwards.
        /// </summary>
        [ObservableProperty]
        private OperationStatus _currentInstallationStatus;

        [ObservableProperty]
        private Device _deviceInfo = new Device();

        /// <summary>
        /// Snapshot received through the messenger; RequestData copies its items into
        /// ComponentsList, whose entries are later replaced by index.
        /// </summary>
        [ObservableProperty]
        private List<ComponentViewModel> _requestComponentsList = new List<ComponentViewModel>();
        public ObservableCollection<ComponentViewModel> ComponentsList { get; set; } = new ObservableCollection<ComponentViewModel>();
        /// <summary>
        /// RequestData replaces this list entirely; its order sets the install order and the index
        /// used into ComponentsList.
        /// </summary>
        public List<Operation> OperationList = new List<Operation>();

        [ObservableProperty]
        private bool _hasInstallationFailure = false;

        [ObservableProperty]
        private string _currentComponentInstall = string.Empty;

        [ObservableProperty]
        private float _installationProgress = 0;

        [ObservableProperty]
        private float _overallInstallationProgress = 0;

        [ObservableProperty]
        private bool _isLoading = false;

        [ObservableProperty]
        private bool _isUseHostNameAsPort = false;

        /// <summary>
        /// Starts true and turns false only when a printer driver operation fails.
        /// </summary>
        [ObservableProperty]
        private bool _isPrinterDriverInstalled = true;

        /// <summary>
        /// Set only after the last operation finishes with some earlier failure recorded; GoNext
        /// forwards it in InstallationCompleteWithFailureMessage.
        /// </summary>
        [ObservableProperty]
        private bool _installationCompletedWithFailure = false;

        [ObservableProperty]
        private bool _isDuplexEnabled = false;

        [ObservableProperty]
        private bool _isSetDefaultPrinter = false;

        /// <summary>
        /// Defaults to true, so duplex becomes the default unless cleared; GoNext passes it to
        /// SetPrinterDuplex only when IsDuplexEnabled is true.
        /// </summary>
        [ObservableProperty]
        private bool _isSetDuplexDefault = true;

        [ObservableProperty]
        private bool _isSetPrintTestPage = false;



        public DriverInstallationStatusViewModel(INavigationService navigationService,
            IInstallationService installationService,
            IPrinterService printerService)
        {
            _navigationService = navigationService;
            _installationService = installationService;
            _printerService = printerService;

            // LoadData calls InstallProgress, which is async void, so the constructor returns at
            // its first await while installs keep running.
            LoadData();
        }

        [RelayCommand]
        public async void GoNext()
        {
            // Navigation and the failure message come first, so the printer settings below are
            // applied after the page has changed.
            _navigationService.NavigateTo(typeof(SetupCompleteViewModel), "SetupCompleteStep");
            WeakReferenceMessenger.Default.Send(new InstallationCompleteWithFailureMessage(InstallationCompletedWithFailure));

            // The status monitor is set only when a component whose name contains "KX" and one
            // containing "Status Monitor" both have operations not ending FAILED; the error text
            // from the call is not used.
            Operation kxOperation = OperationList.FirstOrDefault(o => o.Component.Name.Contains("KX") && o.Status != OperationStatus.FAILED);
            Operation statusMonitorOperation = OperationList.FirstOrDefault(o => o.Component.Name.Contains("Status Monitor") && o.Status != OperationStatus.FAILED);

            if (kxOperation != null && statusMonitorOperation != null)
            {
                string errorMessage;
                _printerService.SetStatusMonitor(kxOperation.Component.FullName, 1, out errorMessage);
            }

            if (IsSetDefaultPrinter)
            {
                _printerService.SetPrinterAsDefault(DeviceInfo.FullName);
            }

            // Test page and duplex each run on the thread pool but are awaited in turn, so duplex
            // is set only after the test page call returns.
            if (IsSetPrintTestPage)
            {
                await Task.Run(() => _printerService.PrintTestPage(DeviceInfo.FullName));
            }

            if (IsDuplexEnabled)
            {
                await Task.Run(() => _printerService.SetPrinterDuplex(DeviceInfo.FullName, IsSetDuplexDefault));
            }
        }

        /// <summary>
        /// These commands only log the flag; the flag itself changes through its bound property and
        /// GoNext reads it.
        /// </summary>
        [RelayCommand]
        public void SetDefaultPrinter()
        {
            Log.Debug($"IsSetDefaultPrinter: {IsSetDefaultPrinter}");
        }

        [RelayCommand]
        public void SetDuplexDefault()
        {
            Log.Debug($"IsSetDuplexDefault: {IsSetDuplexDefault}");
        }

        [RelayCommand]
        public void SetPrintTestPage()
        {
            Log.Debug($"IsSetPrintTestPage: {IsSetPrintTestPage}");
        }

        private void RequestData()
        {
            // Each request is answered by whichever recipient registered for it, and each response
            // is cast directly to the expected type.
            DeviceInfo = (Device)WeakReferenceMessenger.Default.Send(new SelectedDeviceRequestMessage());
            RequestComponentsList = (List<ComponentViewModel>)WeakReferenceMessenger.Default.Send(new ComponentsListRequestMessage());
            OperationList = (List<Operation>)WeakReferenceMessenger.Default.Send(new OperationListRequestMessage());
            IsUseHostNameAsPort = (bool)WeakReferenceMessenger.Default.Send(new UseHostnameAsPortRequestMessage());

            // ComponentsList starts empty, so after this loop its indexes match
            // RequestComponentsList; InstallProgress needs an entry at each operation's index.
            foreach (ComponentViewModel requestComponent in RequestComponentsList)
            {
                ComponentsList.Add(requestComponent);
            }
        }

        private void LoadData()
        {
            RequestData();
            InstallProgress();
        }

        public async void InstallProgress()
        {
            // Loading state and the disabled close button bracket the whole loop, so the window
            // cannot be closed until every operation has finished.
            IsLoading = true;
            SystemUtil.DisableCloseButton(true);
            List<Task<OperationStatus>> statusTasks = new List<Task<OperationStatus>>();
            int i = 0;
            int componentCount = ComponentsList.Count;
            // Operations run strictly one at a time: each install starts on the thread pool and
            // its continuation is awaited before the next iteration.
            foreach (Operation operation in OperationList)
            {
                // With the hostname option, each device address is overwritten with its host name
                // before the install starts.
                if (IsUseHostNameAsPort)
                {
                    operation.Device.Address = operation.Device.HostName;
                }

                CurrentInstallationStatus = operation.Status;
                CurrentComponentInstall = ComponentNameToResource(operation.Component);

                Task<OperationStatus> task = Task.Run(() => _installationService.Install(operation));

                // Row i first shows the pre-install status and label; it is replaced again after
                // the result arrives.
                UpdateComponentsList(i, CurrentInstallationStatus, CurrentComponentInstall);

                operation.OperationStatusChanged = (sender, e) =>
                {
                    Log.Debug($"{operation.Component.Name} === {e.Status} === {e.DownloadPercentage} === {e.OverallProgress}");
                    // Download events at 98 percent or more are not forwarded; the continuation
                    // sets this operation's share to 100 instead.
                    if (e.DownloadPercentage < 98)
                    {
                        UpdateOverallProgress(e.DownloadPercentage, componentCount, i);
                    }
                };

                await task.ContinueWith((t) =>
                {
                    CurrentInstallationStatus = t.Result;

                    // Only an installed printer driver sets DeviceInfo.FullName and duplex
                    // capability; since operations run in order, the last such driver wins.
                    if (t.Result == OperationStatus.INSTALLED)
                    {
                        if (operation.Component.IsDriver && operation.Component.Type == ComponentType.PRINTER)
                        {
                            DeviceInfo.FullName = operation.Device.FullName;
                            
                            Log.Debug("DeviceInfo.FullName: " + DeviceInfo.FullName);
                            IsDuplexEnabled = operation.Component.IsDuplexSupported;
                            Log.Debug($"Completed IsDuplexEnabled: {IsDuplexEnabled}");
                        }
                    }

                    // Any failure sets HasInstallationFailure; a failed printer driver also clears
                    // IsPrinterDriverInstalled.
                    if (t.Result == OperationStatus.FAILED)
                    {
                        HasInstallationFailure = true;
                        Log.Debug($"HasInstallationFailure: {HasInstallationFailure}");
                        if (operation.Component.IsDriver && operation.Component.Type == ComponentType.PRINTER)
                        {
                            IsPrinterDriverInstalled = false;
                            Log.Debug($"IsPrinterDriverInstalled: {IsPrinterDriverInstalled}");
                        }
                    }

                    // The summary flag is set only when the last index finishes, so it covers
                    // results from all earlier operations.
                    if (i == componentCount - 1)
                    {
                        if (HasInstallationFailure)
                        {
                            InstallationCompletedWithFailure = true;
                            Log.Debug($"InstallationCompletedWithFailure: {InstallationCompletedWithFailure}");
                        }
                    }

                    // Marks this operation fully done; for example, the second of four components
                    // gives (100 + 100) / 4 = 50.
                    UpdateOverallProgress(100, componentCount, i);
                });

                // After the await, CurrentInstallationStatus holds the install result, so the row
                // now shows the final status.
                UpdateComponentsList(i, CurrentInstallationStatus, CurrentComponentInstall);

                i += 1;
            }

            IsLoading = false;
            SystemUtil.DisableCloseButton(false);
        }

        /// <summary>
        /// Each operation before the current index counts as 100 points, the current one adds its
        /// percentage, and the sum is divided by the component count: four components, index 1 at
        /// 50 percent gives (50 + 100) / 4 = 37.5.
        /// </summary>
        private void UpdateOverallProgress(float overallProgress, int componentCount, int completedComponent)
        {
            completedComponent = completedComponent * 100;
            OverallInstallationProgress = ((overallProgress + completedComponent) / componentCount);
            Log.Debug($"OverallInstallationProgress: {OverallInstallationProgress}");
        }

        /// <summary>
        /// Printer names lose "DRIVER" and scanner names lose "Driver" and "Jalrovik" before being
        /// formatted into a localized template; utilities keep their raw name, and null or any
        /// other type yields an empty string.
        /// </summary>
        private string ComponentNameToResource(Component component)
        {
            string result = string.Empty;
            if (component != null)
            {
                if (component.Type == ComponentType.PRINTER)
                {
                    result = string.Format(Resource.PRINTER_DRIVER_KX, component.Name.Replace("DRIVER", " ").Trim());
                }
                else if (component.Type == ComponentType.SCANNER)
                {
                    result = string.Format(Resource.SCANNER_DRIVER_TWAIN, component.Name.Replace("Driver", " ").Replace("Jalrovik", " ").Trim());
                }
                else if (component.Type == ComponentType.UTIL)
                {
                    result = component.Name;
                }
            }

            return result;
        }

        private void UpdateComponentsList(int index, OperationStatus currentInstallationStatus, string currentComponentInstall)
        {
            // A new item is assigned instead of mutating the old one, so the ObservableCollection
            // raises a replace notification for that index; an index past the end throws.
            ComponentViewModel componentViewModel = new ComponentViewModel()
            {
                ComponentInstallIcon = currentInstallationStatus,
                DisplayName = currentComponentInstall,
            };

            ComponentsList[index] = componentViewModel;
        }
    }
}
