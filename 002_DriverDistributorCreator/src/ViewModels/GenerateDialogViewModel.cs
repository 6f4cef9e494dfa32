/*
 * Drives the package-generation dialog. It gathers the output path, run-as credentials and the
 * silent and MSI options. GenerateCommand deep-copies DriverTasks and replaces each stored
 * password in the non-firmware task settings with the result of EncryptionCheck. It then wraps
 * everything in a DriverTaskHolder and awaits IPackageGeneratorService.Generate. Progress comes
 * back through the service's ProgressEvent into GenerationProgress, and HasError,
 * IsPackagingCompleted and CompleteMessage report the outcome. A single CancellationTokenSource is
 * shared by CancelCommand and by the CancelPackageGeneration message.
 */
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Rules;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Services;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Windows;

namespace DriverDistributor.Creator.ViewModels
{
    public class GenerateDialogViewModel : ViewModelBase
    {
        private readonly IPackageGeneratorService _packageGeneratorService;
        private readonly IAesGcmEncryptionService _aesGcmEncryptionService;
        /// <summary>
        /// Readonly and created once per instance, so once cancelled, its token stays cancelled for
        /// every later Generate call made on this same view model.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Assigned by the caller before Generate runs. Generate works on a JSON copy, so the
        /// password replacement never touches these objects. If it is still null, the copy is null,
        /// the loop throws, and the generic catch reports it.
        /// </summary>
        public List<DriverTask> DriverTasks;

        public const string IsPasswordFieldEmptyPropertyName = "IsPasswordFieldEmpty";
        public const string IsPasswordFieldDisabledPropertyName = "IsPasswordFieldDisabled";
        private bool _isPasswordFieldDisabled;

        public const string PasswordPropertyName = "Password";
        /// <summary>
        /// Held as a SecureString. It is turned into plain text only inside Generate, and only to
        /// pass it to EncryptionCheck.
        /// </summary>
        private SecureString _password;

        public const string UserNamePropertyName = "UserName";
        private string _userName;

        public const string DomainNamePropertyName = "DomainName";
        /// <summary>
        /// Starts empty. Generate substitutes "." when it is null or empty.
        /// </summary>
        private string _domainName = "";

        public const string CurrentPathPropertyName = "CurrentPath";
        private string _currentPath = "";

        public const string IsAuthenticationEnabledPropertyName = "IsAuthenticationEnabled";
        private bool _isAuthenticationEnabled;

        public const string IsGeneratingPropertyName = "IsGenerating";
        private bool _isGenerating;

        public const string IsPackagingCompletedPropertyName = "IsPackagingCompleted";
        private bool _isPackagingCompleted;

        public const string GenerationProgressPropertyName = "GenerationProgress";
        private int _generationProgress;

        public const string IsSilentPropertyName = "IsSilent";
        private bool _isSilent;

        public const string GenerateMsiPropertyName = "GenerateMsi";
        private bool _generateMsi;

        public const string HasErrorPropertyName = "HasError";
        private bool _hasError;

        /// <summary>
        /// Starts true and is changed only by UpdatePasswordFieldEmpty.
        /// </summary>
        private bool _isPasswordFieldEmpty = true;

        public const string CompleteMessagePropertyName = "CompleteMessage";
        private string _completeMessage = "";

        private RelayCommand _browseCommand;
        private RelayCommand _enableAuthenticationCommand;
        private RelayCommand _passwordChangedCommand;
        private RelayCommand<object> _generateCommand;
        private RelayCommand _cancelCommand;

        public GenerateDialogViewModel(IPackageGeneratorService packageGeneratorService, IAesGcmEncryptionService aesGcmEncryptionService)
        {
            _packageGeneratorService = packageGeneratorService;
            _aesGcmEncryptionService = aesGcmEncryptionService;
            RegisterMessages();
        }

        public bool IsPasswordFieldEmpty
        {
            get => _isPasswordFieldEmpty;
            set => Set(IsPasswordFieldEmptyPropertyName, ref _isPasswordFieldEmpty, value);
        }


        public bool IsPasswordFieldDisabled
        {
            get => _isPasswordFieldDisabled;
            set => Set(IsPasswordFieldDisabledPropertyName, ref _isPasswordFieldDisabled, value);
        }

        public SecureString Password
        {
            get => _password;
            set => Set(PasswordPropertyName, ref _password, value);
        }

        public string UserName
        {
            get => _userName;
            set => Set(UserNamePropertyName, ref _userName, value);
        }

        public string DomainName
        {
            get => _domainName;
            set => Set(DomainNamePropertyName, ref _domainName, value);
        }

        public string CurrentPath
        {
            get => _currentPath;
            set => Set(CurrentPathPropertyName, ref _currentPath, value);
        }

        public bool IsAuthenticationEnabled
        {
            get => _isAuthenticationEnabled;
            set => Set(IsAuthenticationEnabledPropertyName, ref _isAuthenticationEnabled, value);
        }

        public bool IsGenerating
        {
            get => _isGenerating;
            set => Set(IsGeneratingPropertyName, ref _isGenerating, value);
        }

        public bool IsPackagingCompleted
        {
            get => _isPackagingCompleted;
            set => Set(IsPackagingCompletedPropertyName, ref _isPackagingCompleted, value);
        }

        public int GenerationProgress
        {
            get => _generationProgress;
            set => Set(GenerationProgressPropertyName, ref _generationProgress, value);
        }

        public bool IsSilent
        {
            get => _isSilent;
            set => Set(IsSilentPropertyName, ref _isSilent, value);
        }

        public bool GenerateMsi
        {
            get => _generateMsi;
            set => Set(GenerateMsiPropertyName, ref _generateMsi, value);
        }

        public bool HasError
        {
            get => _hasError;
            set => Set(HasErrorPropertyName, ref _hasError, value);
        }

        public string CompleteMessage
        {
            get => _completeMessage;
            set => Set(CompleteMessagePropertyName, ref _completeMessage, value);
        }

        public RelayCommand BrowseCommand => _browseCommand ?? (_browseCommand = new RelayCommand(Browse));

        private void Browse()
        {
            // Restricts the choice to .exe names; the package service receives the chosen path
            // unchanged as CurrentPath.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Executable File (*.exe)|*.exe"
            };

            var result = saveFileDialog.ShowDialog();

            // ShowDialog returns bool?, so cancelling or closing the dialog (false or null) leaves
            // the previous CurrentPath in place.
            if (result == true)
            {
                CurrentPath = saveFileDialog.FileName;
            }
        }

        public RelayCommand EnableAuthenticationCommand => _enableAuthenticationCommand ?? (_enableAuthenticationCommand = new RelayCommand(ToggleAuthentication));

        private void ToggleAuthentication()
        {
            // Only flips the disabled flag; IsAuthenticationEnabled is not touched by this
            // command.
            IsPasswordFieldDisabled = !IsPasswordFieldDisabled;
        }

        public RelayCommand PasswordChangedCommand => _passwordChangedCommand ?? (_passwordChangedCommand = new RelayCommand(UpdatePasswordFieldEmpty));

        private void UpdatePasswordFieldEmpty()
        {
            // Both a null SecureString and one of length 0 count as empty. For example, a password
            // of 3 characters gives IsPasswordFieldEmpty = false.
            if(Password != null)
            {
                if (Password.Length > 0)
                {
                    IsPasswordFieldEmpty = false;
                }
                else
                {
                    IsPasswordFieldEmpty = true;
                }
            }
            else
            {
                IsPasswordFieldEmpty = true;
            }
        }

        /// <summary>
        /// The command parameter goes to CanGenerate, which runs Validator.IsValid on it as a
        /// DependencyObject. A parameter of any other type is passed in as null.
        /// </summary>
        public RelayCommand<object> GenerateCommand => _generateCommand ?? (_generateCommand = new RelayCommand<object>(Generate, CanGenerate));

        /// <summary>
        /// This is async void, so every exception is handled here: cancellation, out-of-memory and
        /// IO ones with their own messages, any other one as a plain error.
        /// </summary>
        private async void Generate(object parameter)
        {
            try
            {
                // Resetting the flags first means a run that follows an earlier error starts with
                // no error or completion state showing.
                IsGenerating = true;
                IsPackagingCompleted = false; ;
                HasError = false;
                // The NetworkCredential is built with an empty user name and serves only to read
                // the SecureString back as a plain string through its Password property.
                var credential = new NetworkCredential(string.Empty, Password);
                // Only this EncryptionCheck result goes into the holder as the login password; the
                // plain text is not stored there.
                var encryptionCheckPassword  = _aesGcmEncryptionService.EncryptionCheck(credential.Password);

                //creating a copy of driver package data.
                var tasks = CopyTasksToTemp(DriverTasks);

                foreach (var task in tasks)
                {
                    // Firmware-upgrade tasks keep their settings exactly as copied.
                    if (task.Type != DriverAction.FirmwareUpgrade)
                    {
                        var settings = task.Settings;

                        // Each of the six password fields uses a null-conditional chain, so a
                        // missing settings group or a null password is skipped. An empty string is
                        // not null, so it still goes through EncryptionCheck.
                        if (settings?.KNMIntegration?.Password != null)
                            settings.KNMIntegration.Password = _aesGcmEncryptionService.EncryptionCheck(settings.KNMIntegration.Password);

                        if (settings?.LockSettingInfo?.LockSettingPassword != null)
                            settings.LockSettingInfo.LockSettingPassword = _aesGcmEncryptionService.EncryptionCheck(settings.LockSettingInfo.LockSettingPassword);
                        
                        if (settings?.JobStorageInfo?.SpecificPassword != null)
                            settings.JobStorageInfo.SpecificPassword = _aesGcmEncryptionService.EncryptionCheck(settings.JobStorageInfo.SpecificPassword);

                        if (settings?.JobStorageInfo?.BoxSpecificPassword != null)
                            settings.JobStorageInfo.BoxSpecificPassword = _aesGcmEncryptionService.EncryptionCheck(settings.JobStorageInfo.BoxSpecificPassword);

                        if (settings?.UserLoginData?.SpecificNamePassword != null)
                            settings.UserLoginData.SpecificNamePassword = _aesGcmEncryptionService.EncryptionCheck(settings.UserLoginData.SpecificNamePassword);

                        if (settings?.PasswordProtectSetting?.ProtectAdminSettingsPassword != null)
                            settings.PasswordProtectSetting.ProtectAdminSettingsPassword = _aesGcmEncryptionService.EncryptionCheck(settings.PasswordProtectSetting.ProtectAdminSettingsPassword);
                    }
                }
                
                // Writes the backing field directly, so no change notification is raised.
                // DomainName, read just below, returns "." anyway; a blank domain therefore
                // reaches the holder as ".".
                if (string.IsNullOrEmpty(_domainName))
                    _domainName = ".";

                var driverTaskHolder = new DriverTaskHolder
                {
                    DriverTasks = tasks,
                    Silent = IsSilent,
                    DomainName = DomainName,
                    UserName = UserName,
                    Password = encryptionCheckPassword
                };

                // Attached before the await so that progress raised during generation reaches
                // GenerationProgress.
                _packageGeneratorService.ProgressEvent += OnProgressChanged;

                // The token is the one shared with Cancel and with the CancelPackageGeneration
                // message, so either one can stop this call if the service observes it.
                await _packageGeneratorService.Generate(driverTaskHolder, CurrentPath, GenerateMsi, _cancellationTokenSource.Token);

                // Reached only when Generate returns without throwing.
                IsPackagingCompleted = true;
                CompleteMessage = Resource.GENERATE_COMPLETED;
            }
            catch (OperationCanceledException) //Generate cancel
            {
                // Cancellation only logs. HasError and IsPackagingCompleted stay false, so no
                // completion message is shown.
                Serilog.Log.Information("Generating package is cancelled");
            }
            catch (OutOfMemoryException) //File size exceed limit
            {
                // Every error branch sets HasError and IsPackagingCompleted together and builds
                // CompleteMessage as ERROR_OCCURED, a space, then the specific text.
                HasError = true;
                IsPackagingCompleted = true;
                CompleteMessage = Resource.ERROR_OCCURED + " " + Resource.INSUFFICIENT_MEMORY;
            }
            catch (IOException) //Not enough space in disk
            {
                HasError = true;
                IsPackagingCompleted = true;
                CompleteMessage = Resource.ERROR_OCCURED + " " + Resource.NOT_ENOUGH_SPACE;
            }
            catch (Exception exception) //Any other failure, e.g. access denied
            {
                // This catch has to stay after the specific ones; placed earlier, it would take
                // the cancellation, memory and IO cases too.
                HasError = true;
                IsPackagingCompleted = true;
                CompleteMessage = Resource.ERROR_OCCURED + " " + exception.Message;
            }
        }

        public static List<DriverTask> CopyTasksToTemp(List<DriverTask> driverTasks)
        {
            // A JSON round trip through Json.NET yields a deep copy of what it serializes. A null
            // list serializes to "null" and comes back as null.
            var jsonDriverTasks = JsonConvert.SerializeObject(driverTasks);
            return JsonConvert.DeserializeObject<List<DriverTask>>(jsonDriverTasks);
        }

        private bool CanGenerate(object parameter)
        {
            return Validator.IsValid(parameter as DependencyObject);
        }

        private void OnProgressChanged(object sender, ProgressEventArgs args)
        {
            // Set raises a change notification only when the value differs, so repeated identical
            // progress values do not update the view.
            GenerationProgress = args.Progress;
        }

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

        private void Cancel()
        {
            // Closes the dialog host identified as "MainDialog" before cancelling the shared
            // token.
            DialogHost.Close("MainDialog");
            _cancellationTokenSource.Cancel();
        }

        private void RegisterMessages()
        {
            // Registered on the default messenger with this instance as recipient; MainViewModel
            // sends CancelPackageGeneration when the user confirms exit.
            Messenger.Default.Register<GenericActionMessage>(this, OnGenericActionMessage);
        }

        private void OnGenericActionMessage(GenericActionMessage message)
        {
            // Any other GenericActionMessage value is ignored.
            if (message == GenericActionMessage.CancelPackageGeneration)
            {
                _cancellationTokenSource.Cancel();
            }
        }
    }
}
