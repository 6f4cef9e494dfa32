/*
 * Keeps the driver task list shown on the tasks screen and offers commands that add, delete,
 * reconfigure, save and package those tasks through modal dialogs on one dialog host. Loading a
 * session is indirect. LoadSession checks the chosen .kdd file, clears the list and broadcasts a
 * LoadRecentFileMessage, which this same instance receives and passes to LoadFile to rebuild the
 * list. The configuration and delete dialogs get their starting state from messenger broadcasts.
 * Each edit therefore sends reset messages, then selection messages, then opens the dialog and
 * copies parts of the returned task back. The save dialog is handed the live collection, while the
 * generate dialog gets a list copy.
 */
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Common.Utils;
using DriverDistributor.Common.ViewModels;
using DriverDistributor.Common.Views;
using DriverDistributor.Creator.Messages;
using DriverDistributor.Creator.Services;
using DriverDistributor.Creator.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static DriverDistributor.Localization.Resource;

namespace DriverDistributor.Creator.ViewModels
{
    public class TasksScreenViewModel : ViewModelBase
    {
        /// <summary>
        /// Every dialog in this class opens on this host, and Generate's cancel handler closes the
        /// same host.
        /// </summary>
        private const string MainDialogIdentifier = "MainDialog";

        private readonly ITasksService tasksService;
        private readonly IHistoryService historyService;
        private readonly IPackageGeneratorService packageGeneratorService;
        private readonly IPortManagerService portManagerService;
        private readonly IAesGcmEncryptionService aesGcmEncryptionService;

        /// <summary>
        /// Commands change this collection in place (Add, Remove, Insert, Clear), so the bound view
        /// updates through collection-change events rather than through the setter.
        /// </summary>
        private ObservableCollection<DriverTask> _driverTasks = new ObservableCollection<DriverTask>();
        /// <summary>
        /// Passed to Set, so it has to match the DriverTasks property name for bindings to refresh
        /// when the whole collection is replaced.
        /// </summary>
        public const string TasksPropertyName = "DriverTasks";
        public ObservableCollection<DriverTask> DriverTasks
        {
            get => _driverTasks;
            set
            {
                Set(TasksPropertyName, ref _driverTasks, value);
            }
        }

        /// <summary>
        /// Registering here means the instance also handles the LoadRecentFileMessage that its own
        /// LoadSession sends.
        /// </summary>
        public TasksScreenViewModel(ITasksService tasksService, IHistoryService historyService, IPackageGeneratorService packageGeneratorService, IPortManagerService portManagerService, IAesGcmEncryptionService aesGcmEncryptionService)
        {
            this.tasksService = tasksService;
            this.historyService = historyService;
            this.packageGeneratorService = packageGeneratorService;
            this.portManagerService = portManagerService;
            this.aesGcmEncryptionService = aesGcmEncryptionService;
            RegisterMessenger();
        }

        /// <summary>
        /// Appends the tasks read from fileLocation. While a preparing dialog is shown, a
        /// background task requests an HTTP client for the first printer task's image. It then
        /// closes the dialog after a one-second pause on the UI thread.
        /// </summary>
        private async void LoadFile(string fileLocation)
        {
            // A null result leaves the list unchanged and shows no error here.
            List<DriverTask> tasks = tasksService.LoadDriverTaskFile(fileLocation);
            if (tasks != null)
            {
                string fileLoadingTitle = LOADING;

                // Runs off the UI thread so the dialog can be shown while the client request is
                // pending.
                var uiTask = Task.Run(async () =>
                {
                    // BACKUP_MULTIPLE tasks and tasks with no printer (Zip) are skipped here. If the
                    // file holds only those, no client is requested and the dialog closes after the
                    // delay alone.
                    var printerTask = tasks.FirstOrDefault(driverTask => driverTask.Type != DriverAction.BACKUP_MULTIPLE && driverTask.Printer != null);

                    // A failed client request is only logged, so the close step below still runs
                    // and the await on the dialog can finish.
                    try
                    {
                        if (printerTask != null)
                        {
                            var httpClient = await NetworkService.GetHttpClient(printerTask.Printer.Image);
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Unable to get the client while loading the file.");
                    }

                    // The delay and the close both run on the UI thread, which owns the dialog
                    // host; the one-second wait blocks that thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Task.Delay(1000).GetAwaiter().GetResult(); // Wait at least 1 second to give time to the dialog to render
                        DialogUtility.Close("");
                    });
                });

                // The tasks are added only after this await returns, that is after the background
                // task has closed the dialog.
                await DialogUtility.Show(PREPARING, fileLoadingTitle);

                // Tasks with no driver are always kept. A task with a driver is kept only if its
                // ActualLocation folder exists. For example, a file with three tasks whose second
                // driver folder was removed adds two and logs one.
                foreach (DriverTask driverTask in tasks)
                {
                    if (driverTask.Driver == null || Directory.Exists(driverTask.Driver.ActualLocation))
                    {
                        DriverTasks.Add(driverTask);
                    }
                    else
                    {
                        Serilog.Log.Information($"\"{driverTask.Driver.ActualLocation}\" not found, {driverTask.Type} task for {driverTask.Printer.Name} is deleted.");
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new task to the driver task collection
        /// </summary>
        public RelayCommand AddDriverTaskCommand => _addDriverTaskCommand ?? (_addDriverTaskCommand = new RelayCommand(AddDriverTask));
        private RelayCommand _addDriverTaskCommand;
        /// <summary>
        /// Opens the add wizard with a fresh view model and appends the task it returns. A null
        /// result, such as a cancelled wizard, adds nothing.
        /// </summary>
        private async void AddDriverTask()
        {
            // Sends the STEP4 text to the configuration dialog view model before the wizard opens.
            Messenger.Default.Send(new UpdateDriverConfigDialogMessage(STEP4));

            AddDriverTaskWizard addDriverView = new AddDriverTaskWizard
            {
                DataContext = new AddDriverTaskWizardViewModel()
            };

            // Both the configuration and delete view models are cleared, so the wizard does not
            // start with values from an earlier edit.
            ResetFields();
            ResetDeleteFields();
            var driverTask = (DriverTask)await DialogHost.Show(addDriverView, MainDialogIdentifier);
            if (driverTask != null)
            {
                DriverTasks.Add(driverTask);
            }
        }

        /// <summary>
        /// Deletes a task to the driver task collection
        /// </summary>
        public RelayCommand<DriverTask> DeleteDriverTaskCommand => _deleteDriverTaskCommand ?? (_deleteDriverTaskCommand = new RelayCommand<DriverTask>(DeleteDriverTask));
        private RelayCommand<DriverTask> _deleteDriverTaskCommand;
        /// <summary>
        /// Removes the task only after a Yes answer; Remove takes out the first matching entry.
        /// </summary>
        private async void DeleteDriverTask(DriverTask driverTask)
        {
            var deleteMessage = await DialogUtility.Show(DELETE, DELETE_DRIVER_CONFIRMATION, MessageDialogIconEnum.QUESTION, MessageDialogButtonEnum.YES_OR_NO);
            if (deleteMessage == YES)
            {
                DriverTasks.Remove(driverTask);
                MessagingUtility.ShowMessage(TASK_DELETED);
            }
        }

        /// <summary>
        /// Saves file as kdd
        /// </summary>
        public RelayCommand SaveDriverTaskCommand => _saveDriverTaskCommand ?? (_saveDriverTaskCommand = new RelayCommand(SaveDriverTask));
        private RelayCommand _saveDriverTaskCommand;
        /// <summary>
        /// The save dialog gets the same collection instance, not a copy, so it sees the tasks
        /// exactly as they are now.
        /// </summary>
        private async void SaveDriverTask()
        {
            var saveDialogViewModel = new SaveDialogViewModel(this.tasksService, this.historyService)
            {
                Tasks = this.DriverTasks,
            };
            
            await DialogHost.Show(new SaveDialog { DataContext = saveDialogViewModel }, MainDialogIdentifier);
        }

        /// <summary>
        /// Generates a pkgp file
        /// </summary>
        public RelayCommand GenerateDriverTaskCommand => _generateDriverTaskCommand ?? (_generateDriverTaskCommand = new RelayCommand(Generate));
        private RelayCommand _generateDriverTaskCommand;
        /// <summary>
        /// The generate dialog works on a list copy, so later changes to DriverTasks do not alter
        /// the list it packages. A cancellation exception closes the main dialog host.
        /// </summary>
        private async void Generate()
        {
            try
            {
                var generateDialogViewModel = new GenerateDialogViewModel(this.packageGeneratorService, this.aesGcmEncryptionService)
                {
                    DriverTasks = DriverTasks.ToList()
                };

                await DialogHost.Show(new GenerateDialog { DataContext = generateDialogViewModel }, MainDialogIdentifier);
            }
            catch (OperationCanceledException)
            {
                DialogHost.Close(MainDialogIdentifier);
            }
        }

        /// <summary>
        /// Fetches updated Driver Configuration settings
        /// </summary>
        public RelayCommand<DriverTask> ConfigureCommand => _configureCommand ?? (_configureCommand = new RelayCommand<DriverTask>(Configure));
        private RelayCommand<DriverTask> _configureCommand;
        /// <summary>
        /// Edits a task in place at its current index. The selected task must be in DriverTasks:
        /// IndexOf returns -1 otherwise, and the indexer below then throws.
        /// </summary>
        private async void Configure(DriverTask selected)
        {
            var selectedIndex = DriverTasks.IndexOf(selected);
            var selectedDriverTask = DriverTasks[selectedIndex];

            DriverConfigurationScreen driverConfigurationScreen = new DriverConfigurationScreen();

            // BACKUP_MULTIPLE tasks have no single printer to show, and Zip tasks none at all, so
            // the dialog title uses the filter and type text instead.
            var dialogTitle = selected.Type == DriverAction.BACKUP_MULTIPLE || selected.Printer == null ? selected.FilterTypePlusType : selected.Printer.Name;
            // The null-conditional access gives a null name and image for tasks without a printer
            // instead of throwing.
            var selectedDriverDeviceViewModel = new DeviceViewModel
            {
                Name = selected.Printer?.Name,
                Image = selected.Printer?.Image,
            };

            // If a KCO port is saved but not present, the first installed port replaces it and its
            // port name becomes the printer address. Other ports that are missing are created on
            // this machine. These changes to selected.Settings happen before the dialog opens and
            // stay even if it is cancelled.
            if(portManagerService.IsKcoPort(selected.Settings.PortInfoIntegration))
            {
                var doesKcoExist = portManagerService.DoesKcoPortExist();
                if (!doesKcoExist)
                {
                    // In case previously saved file has KCO before installation of the kio_9100 component
                    selected.Settings.PortInfoIntegration = portManagerService.GetInstalledPorts().FirstOrDefault();
                    selected.Settings.PrinterAddress = selected.Settings.PortInfoIntegration.PortName;
                }
            }
            else
            {
                var doesPortExist = portManagerService.IsPortInstalled(selected.Settings.PortInfoIntegration);
                if (!doesPortExist)
                {
                    await portManagerService.AddNetworkPort(selected.Settings.PortInfoIntegration);
                }
            }

            // App loads validated, Fix to disable validation for step 2
            Messenger.Default.Send(new TurnOffInitialValidationMessage(selected.Settings.LockSettingInfo.WithPassword, "LockSetting"));
            // This is the same validation switch as the line above, sent for the admin-settings
            // password section.
            Messenger.Default.Send(new TurnOffInitialValidationMessage(selected.Settings.PasswordProtectSetting.IsAdminSettingsPasswordProtected, "PasswordProtectSetting"));

            // The reset comes before the selection messages; in the other order the reset would
            // clear the values just loaded into the screen's view models.
            ResetFields();

            // Send messages to ctor of DriverConfigurationScreenViewModel
            Messenger.Default.Send(new UpdateDriverConfigDialogMessage(dialogTitle, true));
            Messenger.Default.Send(new SelectedDriverActionMessage(selected.Type));
            Messenger.Default.Send(new SelectedDriverMessage(selected.Driver));
            Messenger.Default.Send(new SelectedDeviceMessage(selectedDriverDeviceViewModel));
            Messenger.Default.Send(new SelectedSettingsMessage(selected.Settings));
            // The filter is copied back from the result below, so the screen has to start from it.
            Messenger.Default.Send(new SelectedDeleteDriverMessage(selected.FilterType, selected.FilterValue));

            // A null result means the dialog was dismissed without a task, and the list stays as
            // it is.
            DriverTask selectedTask = (DriverTask)await DialogHost.Show(driverConfigurationScreen, MainDialogIdentifier);
            if (selectedTask != null)
            {
                // Only Settings and the filter are copied back; Type, Driver and Printer stay as
                // they were.
                selectedDriverTask.Settings = selectedTask.Settings;
                selectedDriverTask.FilterType = selectedTask.FilterType;
                selectedDriverTask.FilterValue = selectedTask.FilterValue;
                // Remove followed by Insert at the same index raises collection changes, so the
                // row redraws with the new values without changing position.
                DriverTasks.Remove(selected);
                DriverTasks.Insert(selectedIndex, selectedDriverTask);
            }

            // Disables validation
            Messenger.Default.Send(new TurnOffInitialValidationMessage(!selected.Settings.LockSettingInfo.WithPassword, "LockSetting"));
            Messenger.Default.Send(new TurnOffInitialValidationMessage(!selected.Settings.PasswordProtectSetting.IsAdminSettingsPasswordProtected, "PasswordProtectSetting"));
        }

        /// <summary>
        /// Fetches updated Driver Configuration settings
        /// </summary>
        public RelayCommand<DriverTask> ConfigureDeleteCommand => _configureDeleteCommand ?? (_configureDeleteCommand = new RelayCommand<DriverTask>(ConfigureDelete));
        private RelayCommand<DriverTask> _configureDeleteCommand;
        /// <summary>
        /// Works like Configure, but for the delete screen, where only FilterType and FilterValue
        /// can change. The same rule applies: the task must be in the list, or the indexer throws.
        /// </summary>
        private async void ConfigureDelete(DriverTask selected)
        {
            var selectedIndex = DriverTasks.IndexOf(selected);
            var selectedDriverTask = DriverTasks[selectedIndex];

            DeleteDriverScreen deleteDriverScreen = new DeleteDriverScreen();

            // Only the delete screen view model is reset here; the configuration view models keep
            // their state.
            ResetDeleteFields();

            // The title always uses the filter and type text, since this screen has no device to
            // name.
            var dialogTitle = selected.FilterTypePlusType;

            // Send messages to ctor of DeleteDriverScreenViewModel
            Messenger.Default.Send(new UpdateDeleteDriverDialogMessage(dialogTitle, true));
            Messenger.Default.Send(new SelectedDriverActionMessage(selected.Type));
            Messenger.Default.Send(new SelectedDeleteDriverMessage(selected.FilterType, selected.FilterValue));

            DriverTask selectedTask = (DriverTask)await DialogHost.Show(deleteDriverScreen, MainDialogIdentifier);

            if (selectedTask != null)
            {
                selectedDriverTask.FilterType = selectedTask.FilterType;
                selectedDriverTask.FilterValue = selectedTask.FilterValue;
                DriverTasks.Remove(selected);
                DriverTasks.Insert(selectedIndex, selectedDriverTask);
            }
        }

        public RelayCommand NewSessionCommand => _newSessionCommand ?? (_newSessionCommand = new RelayCommand(NewSession));
        private RelayCommand _newSessionCommand;
        /// <summary>
        /// Empties the task list after a Yes answer; nothing is saved first.
        /// </summary>
        private async void NewSession()
        {
            var message = await DialogUtility.Show(CONFIRMATION, CONFIRMATION_MESSAGE, MessageDialogIconEnum.QUESTION, MessageDialogButtonEnum.YES_OR_NO);
            if (message == YES)
            {
                DriverTasks.Clear();
            }
        }

        public RelayCommand LoadSessionCommand => _loadSessionCommand ?? (_loadSessionCommand = new RelayCommand(LoadSession));
        private RelayCommand _loadSessionCommand;
        /// <summary>
        /// The file is parsed once only to check it: the parsed tasks are compared with null. The
        /// list is then cleared and filled again by LoadFile through the broadcast message.
        /// </summary>
        private async void LoadSession()
        {
            var message = await DialogUtility.Show(CONFIRMATION, CONFIRMATION_MESSAGE, MessageDialogIconEnum.QUESTION, MessageDialogButtonEnum.YES_OR_NO);
            if (message == YES)
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "KDD files (*.kdd)|*.kdd"
                };
                if (openFileDialog.ShowDialog() == true)
                {
                    var driverTasks = tasksService.ParseJSON(openFileDialog.FileName);
                    if (driverTasks != null)
                    {
                        DriverTasks.Clear();
                        // This instance receives the message and calls LoadFile, which reads the
                        // file again and appends its tasks to the now empty list.
                        SendLoadRecentFileMessage(openFileDialog.FileName);
                        // Switches to the tasks screen after the load has been started.
                        Messenger.Default.Send(new ChangePageMessage(Page.TASKSSCREEN));
                    }
                    else
                    {
                        await DialogUtility.Show(ERROR, UNABLE_LOAD_FILE, MessageDialogIconEnum.ERROR);
                    }
                }
            }
        }

        private void SendLoadRecentFileMessage(string fileLocation)
        {
            Messenger.Default.Send(new LoadRecentFileMessage(fileLocation));
        }

        #region Messaging
        private void RegisterMessenger()
        {
            // Registers with this instance as recipient, so handling continues for as long as the
            // default messenger keeps the registration.
            Messenger.Default.Register<LoadRecentFileMessage>(this, ReceiveLoadRecentFileMessage);
        }

        private void ReceiveLoadRecentFileMessage(LoadRecentFileMessage message)
        {
            this.LoadFile(message.FileLocation);
        }

        /// <summary>
        /// Resets the six view models that make up the configuration dialog, so the next add or
        /// configure starts from default values.
        /// </summary>
        public void ResetFields()
        {
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DriverConfigurationScreen));
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DestinationSettings));
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.AgentSettings));
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.BasicSettings));
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.LockSettings));
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.PasswordProtectSettings));
        }

        /// <summary>
        /// Resets only the delete screen view model; it is called by AddDriverTask and
        /// ConfigureDelete.
        /// </summary>
        public void ResetDeleteFields()
        {
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DeleteDriverScreenViewModel));
        }
        #endregion
    }
}
