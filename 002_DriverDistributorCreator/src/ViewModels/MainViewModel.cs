/*
 * Backs the main window. It keeps the selected page index and a snackbar queue, both updated from
 * ChangePageMessage and PopupMessage on the default messenger. Window closing is intercepted to
 * confirm exit; on yes it broadcasts CancelPackageGeneration so a running generation stops, then
 * shuts the application down. One ValidationTooltip string is shared by all four tooltip commands,
 * each of which picks a text for the control that failed validation. ShowLogs opens the newest
 * creator log in Notepad.
 */
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Utils;
using DriverDistributor.Creator.Messages;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DriverDistributor.Creator.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        public const string ValidationTooltipPropertyName = "ValidationTooltip";
        /// <summary>
        /// Starts as FIELD_REQUIRED. Because one property serves every control, whichever tooltip
        /// command ran last decides the text.
        /// </summary>
        private string _validationTooltip = Resource.FIELD_REQUIRED;

        public const string SelectedPagePropertyName = "SelectedPage";
        private int _selectedPage;

        private ISnackbarMessageQueue _messageQueue = new SnackbarMessageQueue();
        private RelayCommand<CancelEventArgs> _closingCommand;

        public MainViewModel()
        {
            // In design mode the page is set to 0. At runtime it also starts at the default 0,
            // until a ChangePageMessage arrives.
            if (IsInDesignMode)
            {
                SelectedPage = 0;
            }
            RegisterMessages();
        }

        public string ValidationTooltip
        {
            get => _validationTooltip;
            set => Set(ValidationTooltipPropertyName, ref _validationTooltip, value);
        }


        public ISnackbarMessageQueue MessageQueue
        {
            get => _messageQueue;
            // Assigns without raising a change notification, so a binding keeps the queue it first
            // read.
            set
            {
                _messageQueue = value;
            }
        }

        public int SelectedPage
        {
            get => _selectedPage;
            set => Set(SelectedPagePropertyName, ref _selectedPage, value);
        }

        public RelayCommand<CancelEventArgs> ClosingCommand => _closingCommand ?? (_closingCommand = new RelayCommand<CancelEventArgs>(OnClosing));

        private async void OnClosing(CancelEventArgs args)
        {
            // Set before the await: the handler returns to the window at its first await, and
            // without this the close would go ahead. The window then closes only through Shutdown.
            args.Cancel = true;

            // The answer is compared by its text against Resource.YES; any other result leaves the
            // application running.
            if (await DialogUtility.Show(Resource.EXIT, Resource.EXIT_MESSAGE, MessageDialogIconEnum.QUESTION, MessageDialogButtonEnum.YESNO) == Resource.YES)
            {
                // Sent before Shutdown so that GenerateDialogViewModel cancels its token while
                // still alive.
                Messenger.Default.Send(GenericActionMessage.CancelPackageGeneration);
                Application.Current.Shutdown();
            }
        }

        private RelayCommand _showLogsCommand;

        public RelayCommand ShowLogsCommand => _showLogsCommand ?? (_showLogsCommand = new RelayCommand(ShowLogs));

        private void ShowLogs()
        {
            // Logs are read from a "logs" folder next to the executing assembly, limited to files
            // whose name contains "creator", newest write time first. When the folder is absent,
            // nothing is opened.
            var logsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs");
            if (!Directory.Exists(logsPath))
            {
                return;
            }

            // Example: "x_creator.log" matches the pattern, "other.log" does not. The query is
            // deferred, so Count and First each enumerate and sort the folder again.
            var fileNames = Directory.EnumerateFiles(logsPath, "*creator*.log")
                .OrderByDescending(s => new FileInfo(s).LastWriteTime);

            if (fileNames.Count() > 0)
            {
                var latest = fileNames.First();
                Process.Start("notepad.exe", latest);
            }
        }

        private RelayCommand<AdornedElementPlaceholder> _tooltipCommand;
        private RelayCommand<AdornedElementPlaceholder> _comboBoxTooltipCommand;
        private RelayCommand<AdornedElementPlaceholder> _passwordBoxWithHelperTooltipCommand;
        private RelayCommand<AdornedElementPlaceholder> _confirmPasswordBoxWithHelperTooltipCommand;

        public RelayCommand<AdornedElementPlaceholder> TooltipCommand => _tooltipCommand ?? (_tooltipCommand = new RelayCommand<AdornedElementPlaceholder>(UpdateTextBoxTooltip));

        private void UpdateTextBoxTooltip(AdornedElementPlaceholder placeholder)
        {
            // Expects a placeholder adorning a TextBox; any other element makes textBox null, and
            // the next line throws.
            var textBox = placeholder.AdornedElement as TextBox;

            // A blank or whitespace text gives FIELD_REQUIRED whatever the box. Otherwise the
            // message is chosen by the control's Name alone; the text itself is not inspected.
            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                ValidationTooltip = Resource.FIELD_REQUIRED;
            }
            else if (textBox.Name == "ShareNameTextBox")
            {
                ValidationTooltip = string.Format(Resource.INVALID_CHARACTER_ERROR, "/ \\ ,");
            }
            else if (textBox.Name == "IPAddressTextBox")
            {
                ValidationTooltip = string.Format(Resource.INVALID_CHARACTER_ERROR, "! \\ ,  ");
            }
            else if (textBox.Name == "PortTextBox")
            {
                ValidationTooltip = string.Format(Resource.INVALID_CHARACTER_ERROR, "\\ ,");
            }
            else if (textBox.Name == "QueueNameTextBox")
            {
                ValidationTooltip = string.Format(Resource.INVALID_CHARACTER_ERROR, "! @ # $ % ^ & * ( ) + = [ ] | \\ : ; \" < > , ? / ~  ");
            }
            else if (textBox.Name == "SpecificNameTextbox")
            {
                ValidationTooltip = string.Format(Resource.INVALID_UPN_FORMAT_ERROR);
            }
            else if (textBox.Name == "SpecificBoxNumber")
            {
                // The 1 and 1000 bounds are passed as strings into the range message.
                ValidationTooltip = string.Format(Resource.VALID_NUMBER_RANGE_MSG, "1", "1000");
            }
            else
            {
                // Any unnamed or unlisted TextBox shows the same "\ ," character list as
                // PortTextBox.
                ValidationTooltip = string.Format(Resource.INVALID_CHARACTER_ERROR, "\\ ,");
            }
        }

        public RelayCommand<AdornedElementPlaceholder> ComboBoxTooltipCommand => _comboBoxTooltipCommand ?? (_comboBoxTooltipCommand = new RelayCommand<AdornedElementPlaceholder>(UpdateComboBoxTooltip));

        private void UpdateComboBoxTooltip(AdornedElementPlaceholder placeholder)
        {
            var comboBox = placeholder.AdornedElement as ComboBox;

            // Only a blank ComboBox changes the text; otherwise the previous tooltip stays.
            if (string.IsNullOrWhiteSpace(comboBox.Text))
            {
                ValidationTooltip = Resource.FIELD_REQUIRED;
            }
        }

        public RelayCommand<AdornedElementPlaceholder> PasswordBoxWithHelperTooltipCommand => _passwordBoxWithHelperTooltipCommand ?? (_passwordBoxWithHelperTooltipCommand = new RelayCommand<AdornedElementPlaceholder>(UpdatePasswordTooltip));

        private void UpdatePasswordTooltip(AdornedElementPlaceholder placeholder)
        {
            var passwordBox = placeholder.AdornedElement as PasswordBox;

            // An empty password gives FIELD_REQUIRED. One of 3 characters, such as "abc", gives
            // PASSWORD_MIN_CHAR_TOOLTIP. With 4 or more characters the previous text stays.
            if (string.IsNullOrEmpty(passwordBox.Password))
            {
                ValidationTooltip = Resource.FIELD_REQUIRED;
            }
            else if (passwordBox.Password.Length < 4)
            {
                ValidationTooltip = Resource.PASSWORD_MIN_CHAR_TOOLTIP;
            }
        }

        public RelayCommand<AdornedElementPlaceholder> ConfirmPasswordBoxWithHelperTooltipCommand => _confirmPasswordBoxWithHelperTooltipCommand ?? (_confirmPasswordBoxWithHelperTooltipCommand = new RelayCommand<AdornedElementPlaceholder>(UpdateConfirmPasswordTooltip));

        private void UpdateConfirmPasswordTooltip(AdornedElementPlaceholder placeholder)
        {
            var passwordBox = placeholder.AdornedElement as PasswordBox;

            // Any non-empty confirmation value gets PASSWORD_MISMATCH_ERROR.
            if (string.IsNullOrEmpty(passwordBox.Password))
            {
                ValidationTooltip = Resource.FIELD_REQUIRED;
            }
            else
            {
                ValidationTooltip = Resource.PASSWORD_MISMATCH_ERROR;
            }
        }

        private void RegisterMessages()
        {
            Messenger.Default.Register<ChangePageMessage>(this, OnChangePage);
            Messenger.Default.Register<PopupMessage>(this, OnPopup);
        }

        private void OnPopup(PopupMessage message)
        {
            // Shows the message with an OK action whose handler does nothing, so the button only
            // dismisses the snackbar.
            MessageQueue.Enqueue(message.Message, Resource.OK, () => { });
        }

        private void OnChangePage(ChangePageMessage message)
        {
            // Page is taken as sent, with no range check against the available pages.
            SelectedPage = message.Page;
        }
    }
}
