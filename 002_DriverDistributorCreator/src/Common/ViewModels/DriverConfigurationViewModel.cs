using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;

namespace DriverDistributor.Common.ViewModels
{
    /// <summary>
    /// The task being added or configured. The add-task wizard's task-type, details and OS pages
    /// and the configuration screen (its last page, and the dialog TasksScreen opens to configure
    /// a task) all edit it; the action, driver, device and settings arrive as messages. Done
    /// closes "MainDialog" with the DriverTask, Cancel with none.
    /// </summary>
    public class DriverConfigurationViewModel : ViewModelBase
    {
        private const string MainDialogIdentifier = "MainDialog";

        /// <summary>
        /// Platform folders that a driver package copy keeps (DriverSelectionViewModel.CopyFolder).
        /// </summary>
        private static readonly string[] Platforms = { "32bit", "64bit", "arm64" };

        private string _title = "";
        private bool _isEditing;
        private DriverAction _action = DriverAction.Install;
        private Driver _driver;
        private DeviceViewModel _device;
        private DriverTaskSettings _settings = NewSettings();
        private string _filterType;
        private string _filterValue;
        private List<string> _osList = new List<string>();
        private string _selectedOs;
        private bool _isLockSettingValidationOff;
        private bool _isPasswordProtectSettingValidationOff;

        private RelayCommand<AddDriverTaskWizardPage> _goToPageCommand;
        private RelayCommand _selectTaskTypeCommand;
        private RelayCommand _detailsNextCommand;
        private RelayCommand _doneCommand;
        private RelayCommand _cancelCommand;

        public DriverConfigurationViewModel()
        {
            Messenger.Default.Register<UpdateDriverConfigDialogMessage>(this, m => { Title = m.Title; IsEditing = m.IsEditing; });
            Messenger.Default.Register<SelectedDriverActionMessage>(this, HandleSelectedDriverActionMessage);
            Messenger.Default.Register<SelectedDriverMessage>(this, m => Driver = m.Driver);
            Messenger.Default.Register<SelectedDeviceMessage>(this, HandleSelectedDeviceMessage);
            // A copy: the task list takes the edited settings back only on Done, so Cancel leaves the task as it was.
            Messenger.Default.Register<SelectedSettingsMessage>(this, m => Settings = m.Settings == null ? NewSettings()
                : JsonConvert.DeserializeObject<DriverTaskSettings>(JsonConvert.SerializeObject(m.Settings)));
            Messenger.Default.Register<SelectedDeleteDriverMessage>(this, m => { FilterType = m.FilterType; FilterValue = m.FilterValue; });
            Messenger.Default.Register<TurnOffInitialValidationMessage>(this, HandleTurnOffInitialValidationMessage);
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        /// <summary>
        /// "Step 4" while adding, the task's printer (or filter) while configuring.
        /// </summary>
        public string Title
        {
            get => _title;
            set => Set(nameof(Title), ref _title, value);
        }

        /// <summary>
        /// True when an existing task is configured: the screen is then a dialog of its own, with
        /// no wizard page to go back to.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set => Set(nameof(IsEditing), ref _isEditing, value);
        }

        public DriverAction Action
        {
            get => _action;
            set => Set(nameof(Action), ref _action, value);
        }

        /// <summary>
        /// The actions a task can have (the task-type page).
        /// </summary>
        public DriverAction[] TaskTypes { get; } = { DriverAction.Install, DriverAction.Zip, DriverAction.FirmwareUpgrade, DriverAction.BACKUP_MULTIPLE };

        public Driver Driver
        {
            get => _driver;
            set => Set(nameof(Driver), ref _driver, value);
        }

        public DeviceViewModel Device
        {
            get => _device;
            set => Set(nameof(Device), ref _device, value);
        }

        public DriverTaskSettings Settings
        {
            get => _settings;
            set => Set(nameof(Settings), ref _settings, value);
        }

        public string FilterType
        {
            get => _filterType;
            set => Set(nameof(FilterType), ref _filterType, value);
        }

        public string FilterValue
        {
            get => _filterValue;
            set => Set(nameof(FilterValue), ref _filterValue, value);
        }

        /// <summary>
        /// The platforms the chosen driver's package folder holds.
        /// </summary>
        public List<string> OsList
        {
            get => _osList;
            set => Set(nameof(OsList), ref _osList, value);
        }

        /// <summary>
        /// Becomes the driver's OS; none keeps the driver's own.
        /// </summary>
        public string SelectedOs
        {
            get => _selectedOs;
            set => Set(nameof(SelectedOs), ref _selectedOs, value);
        }

        /// <summary>
        /// While a step's initial validation is off, an empty password box keeps the password the
        /// task already has (a password box cannot show it).
        /// </summary>
        public bool IsLockSettingValidationOff
        {
            get => _isLockSettingValidationOff;
            set => Set(nameof(IsLockSettingValidationOff), ref _isLockSettingValidationOff, value);
        }

        public bool IsPasswordProtectSettingValidationOff
        {
            get => _isPasswordProtectSettingValidationOff;
            set => Set(nameof(IsPasswordProtectSettingValidationOff), ref _isPasswordProtectSettingValidationOff, value);
        }

        /// <summary>
        /// Back and plain Next buttons of the wizard pages.
        /// </summary>
        public RelayCommand<AddDriverTaskWizardPage> GoToPageCommand => _goToPageCommand ?? (_goToPageCommand = new RelayCommand<AddDriverTaskWizardPage>(
            page => Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(page))));

        /// <summary>
        /// Next of the task-type page: the chosen type goes to the driver selection step.
        /// </summary>
        public RelayCommand SelectTaskTypeCommand => _selectTaskTypeCommand ?? (_selectTaskTypeCommand = new RelayCommand(() =>
        {
            Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.Details));
            Messenger.Default.Send(new SelectedDriverActionMessage(Action));
        }));

        /// <summary>
        /// Next of the details page. The Next step starts the online catalogue fetch; the task's own
        /// action is sent again after it, since the driver selection step keeps the last action.
        /// </summary>
        public RelayCommand DetailsNextCommand => _detailsNextCommand ?? (_detailsNextCommand = new RelayCommand(() =>
        {
            Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.BrandSelection));
            Messenger.Default.Send(new SelectedDriverActionMessage(DriverAction.Next));
            Messenger.Default.Send(new SelectedDriverActionMessage(Action));
        }));

        /// <summary>
        /// Stays on the screen while CreateDriverTask finds a password missing.
        /// </summary>
        public RelayCommand DoneCommand => _doneCommand ?? (_doneCommand = new RelayCommand(() =>
        {
            var driverTask = CreateDriverTask();
            if (driverTask != null)
            {
                DialogHost.Close(MainDialogIdentifier, driverTask);
            }
        }));

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(() => DialogHost.Close(MainDialogIdentifier)));

        /// <summary>
        /// The task as the pages left it, or null while a password step it protects has no
        /// password to check against.
        /// </summary>
        public DriverTask CreateDriverTask()
        {
            if (MissesPassword(Settings.LockSettingInfo?.WithPassword, Settings.LockSettingInfo?.LockSettingPassword, IsLockSettingValidationOff)
                || MissesPassword(Settings.PasswordProtectSetting?.IsAdminSettingsPasswordProtected, Settings.PasswordProtectSetting?.ProtectAdminSettingsPassword, IsPasswordProtectSettingValidationOff))
            {
                return null;
            }

            // Each task holds a copy: another wizard run on the same catalogue driver sets that driver's ActualLocation.
            var driver = JsonConvert.DeserializeObject<Driver>(JsonConvert.SerializeObject(Driver));
            if (driver != null && SelectedOs != null)
            {
                driver.OS = SelectedOs;
            }

            return new DriverTask
            {
                Type = Action,
                Driver = driver,
                Printer = Device == null ? null : new Printer { Name = Device.Name, Image = Device.Image },
                Settings = Settings,
                FilterType = FilterType,
                FilterValue = FilterValue
            };
        }

        private static bool MissesPassword(bool? isProtected, string password, bool isValidationOff)
        {
            return isProtected == true && string.IsNullOrEmpty(password) && !isValidationOff;
        }

        /// <summary>
        /// The password boxes of the screen hand their text here by the settings' field name.
        /// </summary>
        public void SetPassword(string field, string password)
        {
            switch (field)
            {
                case nameof(LockSettingInfo.LockSettingPassword): Settings.LockSettingInfo.LockSettingPassword = password; break;
                case nameof(PasswordProtectSetting.ProtectAdminSettingsPassword): Settings.PasswordProtectSetting.ProtectAdminSettingsPassword = password; break;
                case nameof(KNMIntegration.Password): Settings.KNMIntegration.Password = password; break;
                case nameof(JobStorageInfo.SpecificPassword): Settings.JobStorageInfo.SpecificPassword = password; break;
                case nameof(JobStorageInfo.BoxSpecificPassword): Settings.JobStorageInfo.BoxSpecificPassword = password; break;
                case nameof(UserLoginData.SpecificNamePassword): Settings.UserLoginData.SpecificNamePassword = password; break;
            }
        }

        private void HandleSelectedDriverActionMessage(SelectedDriverActionMessage message)
        {
            if (!message.IsWizardStep)
            {
                Action = message.Action;
            }
        }

        private void HandleSelectedDeviceMessage(SelectedDeviceMessage message)
        {
            Device = message.Device;
            SelectedOs = null;
            var location = Driver?.ActualLocation;
            OsList = !string.IsNullOrEmpty(location) && Directory.Exists(location)
                ? Directory.EnumerateDirectories(location, "*", SearchOption.AllDirectories)
                    .Select(Path.GetFileName)
                    .Where(name => Platforms.Contains(name.ToLower()))
                    .Select(name => name.ToLower())
                    .Distinct()
                    .OrderBy(name => name)
                    .ToList()
                : new List<string>();
        }

        private void HandleTurnOffInitialValidationMessage(TurnOffInitialValidationMessage message)
        {
            if (message.Target == "LockSetting")
            {
                IsLockSettingValidationOff = message.IsTurnedOff;
            }
            else if (message.Target == "PasswordProtectSetting")
            {
                IsPasswordProtectSettingValidationOff = message.IsTurnedOff;
            }
        }

        /// <summary>
        /// The title and editing flag are kept: the task list sends them before the reset.
        /// </summary>
        private void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            if (message.ViewModelName != ViewModelName.DriverConfigurationScreen) return;

            Action = DriverAction.Install;
            Driver = null;
            Device = null;
            Settings = NewSettings();
            FilterType = null;
            FilterValue = null;
            OsList = new List<string>();
            SelectedOs = null;
        }

        private static DriverTaskSettings NewSettings()
        {
            return new DriverTaskSettings { PortInfoIntegration = new PortInfo() };
        }
    }
}
