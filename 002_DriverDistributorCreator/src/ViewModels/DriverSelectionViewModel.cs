/*
 * Drives the wizard page where the user picks a printer driver, either from the online tab (tab 0)
 * or from a local folder, and turns that choice into a working copy under
 * PackageData\Drivers\<driver name>\<GUID> beside the executable. When Next is pressed, one of two
 * dialog methods runs the work in background tasks while a modal dialog is open. That work closes
 * the dialog with the string "Copied" on success, and Next advances the wizard to Categorize only
 * on that result. SelectedDriver is shared state that the dialogs, the copy helpers and the
 * background tasks all read. Other view models reach this one through the MvvmLight messenger
 * registrations made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Common.Utils;
using DriverDistributor.Creator.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using Serilog;
using DriverDistributor.Localization;
using LResource = DriverDistributor.Localization.Resource;

namespace DriverDistributor.Creator.ViewModels
{
    public class DriverSelectionViewModel : ViewModelBase
    {
        #region fields
        private readonly SystemUtility _systemUtility;
        private readonly DAMDriverRetrieverService _driverRetrieverService;
        private readonly IINFReader _infReader;
        /// <summary>
        /// Full path of the bundled 7z.exe used by ExtractPackage; it is chosen once in the
        /// constructor from the machine's architecture.
        /// </summary>
        private readonly string _extractionProcessLoc;

        /// <summary>
        /// These name constants are passed to Set and RaisePropertyChanged, so the notifications
        /// match the public property names that bindings use.
        /// </summary>
        public const string SelectedDriverPropertyName = "SelectedDriver";
        private Driver _selectedDriver;

        public const string OnlineDriverINFLocPropertyName = "OnlineDriverINFLoc";
        private string _onlineDriverINFLoc = "";

        public const string SelectedTabPropertyName = "SelectedTab";
        private int _selectedTab;

        public const string SelectedDriverActionPropertyName = "SelectedDriverAction";
        private DriverAction _selectedDriverAction;

        /// <summary>
        /// IsNextEnabled is computed and has no backing field, so this name is raised by hand
        /// whenever SelectedDriver or SelectedTab changes.
        /// </summary>
        public const string IsNextEnabledPropertyName = "IsNextEnabled";

        #endregion

        public DriverSelectionViewModel(SystemUtility systemUtility, 
            DAMDriverRetrieverService driverRetrieverService,
             IINFReader infReader)
        {
            _systemUtility = systemUtility;
            _driverRetrieverService = driverRetrieverService;
            _infReader = infReader;

            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Only a 64-bit system gets the 64bit build; ARM and every other case use the 32bit
            // folder, e.g. <exe dir>\Utils\7z\32bit\7z.exe.
            if (_systemUtility.Is64Bit)
            {
                _extractionProcessLoc = Path.Combine(location, "Utils", "7z", "64bit", "7z.exe");
            }
            else if (_systemUtility.IsArm)
            {
                _extractionProcessLoc = Path.Combine(location, "Utils", "7z", "32bit", "7z.exe");
            }
            else
            {
                _extractionProcessLoc = Path.Combine(location, "Utils", "7z", "32bit", "7z.exe");
            }

            // The messenger keeps this instance as the recipient, so messages sent by other pages
            // can set the driver, the action and a reset here.
            RegisterMessenger();
        }

        #region properties
        public Driver SelectedDriver
        {
            get => _selectedDriver;

            set
            {
                Set(SelectedDriverPropertyName, ref _selectedDriver, value);
                // IsNextEnabled depends on SelectedDriver, so it is re-announced after every
                // assignment, including null.
                RaisePropertyChanged(IsNextEnabledPropertyName);
            }
        }

        public string OnlineDriverINFLoc
        {
            get => _onlineDriverINFLoc;

            set
            {
                Set(OnlineDriverINFLocPropertyName, ref _onlineDriverINFLoc, value);
            }
        }

        public int SelectedTab
        {
            get => _selectedTab;

            set
            {
                Set(SelectedTabPropertyName, ref _selectedTab, value);
                // The int is cast to the Tabs enum and broadcast on every assignment, even when
                // the value is unchanged.
                Messenger.Default.Send(new SelectedDriverTabMessage((Tabs)_selectedTab));
                if (_selectedTab == 0)
                {
                    // Tab 0 is the online tab, and the current action is resent so listeners for
                    // that tab get it again.
                    Messenger.Default.Send(new SelectedDriverActionMessage(SelectedDriverAction));
                }
                // Clearing the driver on any tab switch means a pick from the other tab cannot
                // carry over, so Next stays disabled until a new pick.
                SelectedDriver = null;
                RaisePropertyChanged(IsNextEnabledPropertyName);
            }
        }

        public DriverAction SelectedDriverAction
        {
            get => _selectedDriverAction;

            set
            {
                Set(SelectedDriverActionPropertyName, ref _selectedDriverAction, value);
            }
        }

        public bool IsNextEnabled { get => SelectedDriver != null; }
        #endregion

        #region private functions

        /// <summary>
        /// Downloads the selected package into PackageData\Drivers\&lt;Name&gt;, and from the
        /// progress callback extracts it into a GUID folder and sets ActualLocation. For web
        /// packages it also fills Models from the INF. The method returns whatever string the
        /// dialog was closed with, and "Copied" means success.
        /// </summary>
        async Task<string> ShowWebDownloadDialog()
        {
            // The dialog opens with the format filled with 0 as the percentage; the callback
            // replaces the text as progress arrives.
            string message = string.Format(LResource.DOWNLOADING_PACKAGE, 0);

            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var driverLocation = Path.Combine(location, "PackageData", "Drivers", SelectedDriver.Name);
            // A fresh GUID per call keeps repeated downloads of the same driver from extracting
            // into the same folder.
            var tempFileLocation = Path.Combine(driverLocation, System.Guid.NewGuid().ToString());
            var packageFileLocation = Path.Combine(driverLocation, Path.GetFileName(SelectedDriver.Location));

            // The folder must exist before DownloadService writes packageFileLocation into it.
            Directory.CreateDirectory(driverLocation);
            // Cancelled once the dialog returns. This ends the network watcher loop and makes
            // CloseDialogOnFailure ignore later faults.
            CancellationTokenSource cts = new CancellationTokenSource();

            DownloadService service = new DownloadService(SelectedDriver.Location, packageFileLocation);
            service.ProgressChanged += (long? totalFileSize, long totalBytesDownloaded, double? progressPercentage) =>
            {
                message = string.Format(LResource.DOWNLOADING_PACKAGE, progressPercentage);
                DialogUtility.Update(LResource.DOWNLOADING, message);
                // progressPercentage is a nullable double, so a null value (unknown size) never
                // equals 100 and never starts extraction.
                if (progressPercentage == 100)
                {
                    message = LResource.PREPARING_PACKAGE;
                    DialogUtility.Update(LResource.DOWNLOADING, message);
                    // Extraction runs synchronously inside the callback and blocks until 7z exits;
                    // after that the downloaded archive is deleted.
                    ExtractPackage(packageFileLocation, tempFileLocation);
                    CommonUtility.DeleteFile(packageFileLocation);

                    if (SelectedDriver.IsWebPackage)
                    {
                        // Web packages are copied a second time into another GUID folder, and the
                        // raw extraction is then removed, so ActualLocation points at the copy.
                        var tempFolder = Path.Combine(Path.GetDirectoryName(tempFileLocation), System.Guid.NewGuid().ToString());

                        if (Directory.Exists(tempFolder))
                        {
                            Directory.Delete(tempFolder, true);
                        }

                        // The first copy keeps only .pnf files and the 32bit/64bit/arm64 folders,
                        // placed under PrnDrv or PrnDrv_J\KXDriver or GXDriver. The second copy
                        // adds the utility folders, but only for KX and GX drivers.
                        CopyFolder(tempFileLocation, tempFolder, true, true, cts.Token);
                        CopyFolder(tempFileLocation, tempFolder, cts.Token);

                        SelectedDriver.ActualLocation = tempFolder;
                        CommonUtility.DeleteDirectory(tempFileLocation, true);
                    }
                    else
                    {
                        SelectedDriver.ActualLocation = tempFileLocation;
                    }
                    if (SelectedDriver.IsWebPackage)
                    {
                        // This Equals is ordinal and case-sensitive, unlike the case-insensitive
                        // name checks in CopyFolder.
                        if (SelectedDriver.Name.Equals("KX DRIVER"))
                        {
                            // The Japanese flag selects PrnDrv_J, the same folder CopyFolder uses
                            // when IsJapanese is set, so the INF path lines up with the copied
                            // files.
                            if (SelectedDriver.IsJapanese)
                                OnlineDriverINFLoc = Path.Combine(SelectedDriver.ActualLocation, "PrnDrv_J", "KXDriver", "32bit", "OEMSETUP.INF");
                            else
                                OnlineDriverINFLoc = Path.Combine(SelectedDriver.ActualLocation, "PrnDrv", "KXDriver", "32bit", "OEMSETUP.INF");
                        }
                        // Models is filled with only the model names read from the INF at
                        // OnlineDriverINFLoc.
                        SelectedDriver.Models = _infReader.GetModels(OnlineDriverINFLoc, false).Select(m => m.Name).ToList();
                    }
                    // Closing must happen on the UI thread, and the "Copied" value passed here is
                    // what Next checks for.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DialogUtility.Close("Copied");
                    });
                }
            };

            // The download runs on the thread pool. The continuation fires only if the task
            // faults, and it reports the error unless the dialog has already returned.
            Task.Run(async () =>
            {
                await service.StartDownload(cts.Token);
            }).ContinueWith(t => CloseDialogOnFailure(t, cts.Token, "Error while downloading package {Package}"), TaskContinuationOptions.OnlyOnFaulted);

            // Every 500 ms this watcher checks connectivity. On the first failure it shows a
            // message and stops polling; it does not cancel the download or close the dialog.
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    if (!_driverRetrieverService.IsNetworkAvailable())
                    {
                        MessagingUtility.ShowMessage(LResource.CANNOT_CONNECT_INTERNET);
                        break;
                    }
                    await Task.Delay(500);
                }
            });

            // Awaits until something closes the dialog. The result is the string given to Close,
            // such as "Copied" or an error message from CloseDialogOnFailure.
            var res = await DialogUtility.Show(LResource.DOWNLOADING, message);
            cts.Cancel();
            return res;
        }

        /// <summary>
        /// Runs 7z synchronously without a window. Any exception is logged and rethrown, so it
        /// reaches the caller, which here is the download progress callback.
        /// </summary>
        void ExtractPackage(string packageLoc, string extractLoc)
        {
            try
            {
                // The target is removed first so the extraction starts from an empty folder.
                if (Directory.Exists(extractLoc))
                {
                    Directory.Delete(extractLoc, true);
                }
                Process process = CreateEmptyExtractingProcess(_extractionProcessLoc);
                // In 7z syntax, x extracts with folder paths kept, -o is the output folder with no
                // space before it, and -aoa overwrites without prompting. The quotes allow spaces
                // in either path.
                process.StartInfo.Arguments = "x \"" + packageLoc + "\" -o\"" + extractLoc + "\" -aoa";

                Log.Debug("ExtractionProcess StartInfo: {FileName} {Arguments}", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                process.WaitForExit();

                Log.Information("Finished extracting package {Package}", packageLoc);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while extracting package {Package}", packageLoc);
                throw;
            }
        }

        /// <summary>
        /// Logs the error of a failed background step, closes the open dialog with its message and
        /// shows it, unless the user has cancelled the step.
        /// </summary>
        void CloseDialogOnFailure(Task failed, CancellationToken cancellationToken, string logTemplate)
        {
            // A cancelled token means the dialog has already returned, so no second close or
            // message is shown.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // GetBaseException unwraps the task's AggregateException. For example, a
            // DirectoryNotFoundException from CopyFolder shows its own message.
            var error = failed.Exception.GetBaseException();
            // Both callers' templates have one placeholder, and it is always filled with
            // SelectedDriver.Location.
            Log.Error(error, logTemplate, SelectedDriver.Location);
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogUtility.Close(error.Message);
            });
            MessagingUtility.ShowMessage(error.Message);
        }

        Process CreateEmptyExtractingProcess(string processLocation, string arguments = "")
        {
            Process process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo(processLocation, arguments);
            startInfo.CreateNoWindow = true;
            // UseShellExecute must be false for CreateNoWindow to take effect, and it starts the
            // exe directly.
            startInfo.UseShellExecute = false;

            process.StartInfo = startInfo;
            return process;
        }

        /// <summary>
        /// Copies a local driver folder into PackageData\Drivers\&lt;Name&gt;\&lt;GUID&gt; while a
        /// cancellable dialog is open. The returned string is the dialog result, and "Copied" means
        /// success.
        /// </summary>
        async Task<string> ShowCreatingPackageDialog()
        {
            var message = LResource.PREPARING_PACKAGE;
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var tempLocation = Path.Combine(path, "PackageData", "Drivers", SelectedDriver.Name, Guid.NewGuid().ToString());

            var actualDriverLocation = tempLocation;
            // Example: Location C:\Pkg\PrnDrv\KXDriver gives driverSubPath PrnDrv\KXDriver, so
            // actualDriverLocation becomes <GUID>\PrnDrv\KXDriver. When neither marker is found,
            // subLocation stays -1 and the copy goes to the GUID root. IndexOf here is
            // culture-sensitive and case-sensitive.
            var subLocation = SelectedDriver.Location.IndexOf("PrnDrv_J");
            if (subLocation == -1)
            {
                subLocation = SelectedDriver.Location.IndexOf("PrnDrv");
                if (subLocation != -1)
                {
                    var driverSubPath = SelectedDriver.Location.Substring(subLocation);
                    actualDriverLocation = Path.Combine(actualDriverLocation, driverSubPath);
                }
            }
            else
            {
                var driverSubPath = SelectedDriver.Location.Substring(subLocation);
                actualDriverLocation = Path.Combine(actualDriverLocation, driverSubPath);
            }
            // Cancelled only when the dialog returns something other than "Copied", such as the
            // Cancel button.
            CancellationTokenSource cts = new CancellationTokenSource();

            Task.Run(async () =>
            {
                if (Directory.Exists(actualDriverLocation))
                {
                    Directory.Delete(actualDriverLocation, true);
                }

                await Task.Delay(1000);
                // With a marker, the driver folder is mirrored in full, and the utility folders
                // come from the install root, the text before the marker (C:\Pkg\ in the example).
                // Without a marker, the package-data filter builds the PrnDrv layout itself.
                if (subLocation != -1)
                {
                    CopyFolder(SelectedDriver.Location, actualDriverLocation, true, false, cts.Token);
                    var actualInsLocation = SelectedDriver.Location.Substring(0, subLocation);
                    CopyFolder(actualInsLocation, tempLocation, cts.Token);
                }
                else
                {
                    CopyFolder(SelectedDriver.Location, actualDriverLocation, true, true, cts.Token);
                    CopyFolder(SelectedDriver.Location, tempLocation, cts.Token);
                }

                // Cancellation makes CopyFolder return quietly with a partial copy. Returning here
                // leaves ActualLocation unset because the dialog is already gone.
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    DialogUtility.Close("Copied");
                });

                SelectedDriver.ActualLocation = tempLocation;
            }).ContinueWith(t => CloseDialogOnFailure(t, cts.Token, "Error while preparing driver package {Location}"), TaskContinuationOptions.OnlyOnFaulted);

            // The dialog result is "Copied" from the task, the Cancel button's result, or an error
            // message.
            var res = await DialogUtility.Show(LResource.PREPARING, message, icon: MessageDialogIconEnum.Loading, button: MessageDialogButtonEnum.Cancel);
            if (!res.Equals("Copied"))
            {
                cts.Cancel();
            }
            return res;
        }

        /// <summary>
        /// Only for drivers named KX Driver or GX Driver, ignoring case. It mirrors
        /// Utility\PostInst, Prereq, Utility\WebView and Utility\SNMPComp from source to target,
        /// skips any that are missing, and does nothing for other names.
        /// </summary>
        void CopyFolder(string sourceDir, string targetDir, CancellationToken cancellationToken)
        {
            if (SelectedDriver.Name.Equals("KX Driver", StringComparison.CurrentCultureIgnoreCase)
                || SelectedDriver.Name.Equals("GX Driver", StringComparison.CurrentCultureIgnoreCase))
            {
                var postInstalLoc = Path.Combine(sourceDir, "Utility", "PostInst");
                var prescriptLoc = Path.Combine(targetDir, "Utility", "PostInst");
                if (Directory.Exists(postInstalLoc))
                {
                    CopyFolder(postInstalLoc, prescriptLoc, true, false, cancellationToken);
                }

                var prereqLoc = Path.Combine(sourceDir, "Prereq");
                var prescriptPrereqLoc = Path.Combine(targetDir, "Prereq");
                if (Directory.Exists(prereqLoc))
                {
                    CopyFolder(prereqLoc, prescriptPrereqLoc, true, false, cancellationToken);
                }

                var webViewLoc = Path.Combine(sourceDir, "Utility", "WebView");
                var prescriptWebViewLoc = Path.Combine(targetDir, "Utility", "WebView");
                if (Directory.Exists(webViewLoc))
                {
                    CopyFolder(webViewLoc, prescriptWebViewLoc, true, false, cancellationToken);
                }

                var snmpCompLoc = Path.Combine(sourceDir, "Utility", "SNMPComp");
                var actualSnmpCompLoc = Path.Combine(targetDir, "Utility", "SNMPComp");
                if (Directory.Exists(snmpCompLoc))
                {
                    CopyFolder(snmpCompLoc, actualSnmpCompLoc, true, false, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Recursive copy that checks cancellation on entry and before each file, returning
        /// silently with a partial result. A missing source throws, and files are copied with
        /// overwrite false, so an existing target file throws. Either exception faults the calling
        /// task.
        /// </summary>
        void CopyFolder(string sourceDir, string targetDir, bool copySubFolders, bool copyOnlyPackageData, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            DirectoryInfo di = new DirectoryInfo(sourceDir);
            if (!di.Exists)
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDir);

            if (copyOnlyPackageData)
            {
                // The target is redirected into the PrnDrv layout. A name containing KX picks
                // KXDriver and any other name picks GXDriver. A lowercased source path containing
                // "jp" or "japanese", or IsJapanese, picks PrnDrv_J. Example: D:\x\jp with KX
                // gives <target>\PrnDrv_J\KXDriver.
                var driverFolder = SelectedDriver.Name.Contains("KX") ? "KXDriver" : "GXDriver";
                if (sourceDir.ToLower().Contains("jp") || sourceDir.ToLower().Contains("japanese") || SelectedDriver.IsJapanese)
                    targetDir = Path.Combine(targetDir, "PrnDrv_J", driverFolder);
                else
                    targetDir = Path.Combine(targetDir, "PrnDrv", driverFolder);
            }

            DirectoryInfo[] dirs = di.GetDirectories();

            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            foreach (FileInfo file in di.GetFiles())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (copyOnlyPackageData)
                {
                    // At this level only .pnf files are copied; the extension match is
                    // case-sensitive, so ".PNF" is skipped.
                    if (file.Extension == ".pnf")
                    {
                        string targetFilePath = Path.Combine(targetDir, file.Name);
                        file.CopyTo(targetFilePath, false);
                    }
                }
                else
                {
                    string targetFilePath = Path.Combine(targetDir, file.Name);
                    file.CopyTo(targetFilePath, false);
                }
            }

            if (copySubFolders)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    if (copyOnlyPackageData)
                    {
                        // Only 32bit, 64bit and arm64 (ignoring case) recurse, and with the filter
                        // off, so their whole contents are copied. Example: src\32bit\OEMSETUP.INF
                        // becomes <target>\PrnDrv\KXDriver\32bit\OEMSETUP.INF.
                        if (subdir.Name.ToLower() == "32bit" || subdir.Name.ToLower() == "64bit" || subdir.Name.ToLower() == "arm64")
                        {
                            string newDestinationDir = Path.Combine(targetDir, subdir.Name);
                            CopyFolder(subdir.FullName, newDestinationDir, copySubFolders, false, cancellationToken);
                        }
                    }
                    else
                    {
                        string newDestinationDir = Path.Combine(targetDir, subdir.Name);
                        CopyFolder(subdir.FullName, newDestinationDir, copySubFolders, copyOnlyPackageData, cancellationToken);
                    }
                }
            }
        }
        #endregion

        #region commands
        /// <summary>
        /// Commands are created on first access. The false is MvvmLight's keepTargetAlive argument,
        /// and no CanExecute is supplied.
        /// </summary>
        public RelayCommand PrevCommand => _prevCommand ?? (_prevCommand = new RelayCommand(Prev, false));
        private RelayCommand _prevCommand;

        /// <summary>
        /// Goes back to the Details page and asks the ServerConfiguration view model to reset.
        /// </summary>
        private void Prev()
        {
            Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.Details));
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.ServerConfiguration));
        }

        public RelayCommand NextCommand => _nextCommand ?? (_nextCommand = new RelayCommand(Next, false));
        private RelayCommand _nextCommand;

        private async void Next()
        {
            // The Zip action jumps straight to the End page without downloading or copying
            // anything.
            if (SelectedDriverAction == DriverAction.Zip)
            {
                Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.End));
                return;
            }
            
            if (SelectedTab == 0)
            {
                // The online path is refused up front when no network is available, so no dialog
                // opens.
                if (!_driverRetrieverService.IsNetworkAvailable())
                {
                    MessagingUtility.ShowMessage(LResource.CANNOT_CONNECT_INTERNET);
                    return;
                }
                var result = await ShowWebDownloadDialog();
                // The comparison ignores case; any other result, such as cancel or an error
                // message, leaves the wizard on this page.
                if (result.Equals("Copied", StringComparison.CurrentCultureIgnoreCase))
                {
                    LoadDriverInformation(SelectedDriver);
                    Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.Categorize));
                    Messenger.Default.Send(new SelectedDriverMessage(SelectedDriver));
                }
            }
            else
            {
                var result = await ShowCreatingPackageDialog();
                if (result.Equals("Copied", StringComparison.CurrentCultureIgnoreCase))
                {
                    LoadDriverInformation(SelectedDriver);
                    Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.Categorize));
                }
            }
        }

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel, false));
        private RelayCommand _cancelCommand;

        /// <summary>
        /// Asks for confirmation, and only the localized YES string closes the "MainDialog" host
        /// and resets the ServerConfiguration view model.
        /// </summary>
        private async void Cancel()
        {
            string result = await DialogUtility.Show(LResource.CLOSE, LResource.CLOSE_DIALOG_MESSAGE, MessageDialogIconEnum.Warning, MessageDialogButtonEnum.YesNo);

            if (result == LResource.YES)
            {
                DialogHost.Close("MainDialog");
                Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.ServerConfiguration));
            }
        }
        #endregion

        #region messenger handling
        private void RegisterMessenger()
        {
            Messenger.Default.Register<InternalSelectedDriverMessage>(this, InternalSelectedDriverHandler);
            Messenger.Default.Register<SelectedDriverActionMessage>(this, InternalSelectedDriverActionHandler);
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        private void InternalSelectedDriverHandler(InternalSelectedDriverMessage message)
        {
            // The driver is assigned through the property so IsNextEnabled is re-announced.
            SelectedDriver = message.Driver;
        }

        private void InternalSelectedDriverActionHandler(SelectedDriverActionMessage message)
        {
            SelectedDriverAction = message.Action;
        }

        public void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            // Reset messages are broadcast to every registered view model, and this one reacts
            // only to its own name.
            if (message.ViewModelName != ViewModelName.DriverSelection)
            {
                return;
            }

            // The action is set before the tab so the tab 0 broadcast in SelectedTab sends
            // Install; the tab setter also clears the driver.
            SelectedDriverAction = DriverAction.Install;
            SelectedTab = 0;
            SelectedDriver = null;
        }
        #endregion

        void LoadDriverInformation(Driver driver)
        {
            // Announces the prepared driver, with its ActualLocation and Models, to the other
            // pages.
            Messenger.Default.Send(new SelectedDriverMessage(driver));
        }
    }
}
