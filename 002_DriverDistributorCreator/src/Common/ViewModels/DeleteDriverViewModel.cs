using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;

namespace DriverDistributor.Common.ViewModels
{
    /// <summary>
    /// The delete-driver screen: the filter (type and value) of a task that acts on the drivers it
    /// matches. Done closes "MainDialog" with a DriverTask holding the action and filter, Cancel
    /// with none.
    /// </summary>
    public class DeleteDriverViewModel : ViewModelBase
    {
        /// <summary>
        /// Must match the Identifier of the DialogHost that shows this screen.
        /// </summary>
        private const string MainDialogIdentifier = "MainDialog";

        private string _title = "";
        private bool _isEditing;
        private DriverAction _action;
        private string _filterType;
        private string _filterValue;

        private RelayCommand _doneCommand;
        private RelayCommand _cancelCommand;

        public DeleteDriverViewModel()
        {
            // All four handlers are bound to this instance through the shared default messenger
            // and receive these messages from any sender.
            Messenger.Default.Register<UpdateDeleteDriverDialogMessage>(this, m => { Title = m.Title; IsEditing = m.IsEditing; });
            Messenger.Default.Register<SelectedDriverActionMessage>(this, HandleSelectedDriverActionMessage);
            Messenger.Default.Register<SelectedDeleteDriverMessage>(this, m => { FilterType = m.FilterType; FilterValue = m.FilterValue; });
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        public string Title
        {
            get => _title;
            set => Set(nameof(Title), ref _title, value);
        }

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
        /// CreateDriverTask runs at click time, so the task holds the values current then. Both
        /// commands are created once, on first use.
        /// </summary>
        public RelayCommand DoneCommand => _doneCommand ?? (_doneCommand = new RelayCommand(() => DialogHost.Close(MainDialogIdentifier, CreateDriverTask())));

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(() => DialogHost.Close(MainDialogIdentifier)));

        public DriverTask CreateDriverTask()
        {
            return new DriverTask
            {
                Type = Action,
                FilterType = FilterType,
                FilterValue = FilterValue
            };
        }

        private void HandleSelectedDriverActionMessage(SelectedDriverActionMessage message)
        {
            // Wizard-step selections are ignored so that they do not change this dialog's action.
            if (!message.IsWizardStep)
            {
                Action = message.Action;
            }
        }

        private void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            // Resets aimed at other screens are ignored. Title, IsEditing and Action are kept.
            if (message.ViewModelName != ViewModelName.DeleteDriverScreenViewModel) return;

            FilterType = null;
            FilterValue = null;
        }
    }
}
