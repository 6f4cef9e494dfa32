using DriverDistributor.Common.Models;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;

namespace DriverDistributor.Common.ViewModels
{
    /// <summary>
    /// State of the shared message dialog that DialogUtility opens: texts, icon and buttons. Each
    /// button closes the dialog with its own text, which is what DialogUtility.Show returns.
    /// </summary>
    public class MessageDialogViewModel : ViewModelBase
    {
        private string _title = "";
        private string _message = "";
        private MessageDialogIconEnum _icon;
        private MessageDialogButtonEnum _button;

        public string Title
        {
            get => _title;
            set => Set(nameof(Title), ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => Set(nameof(Message), ref _message, value);
        }

        public MessageDialogIconEnum Icon
        {
            get => _icon;
            set
            {
                Set(nameof(Icon), ref _icon, value);
                // IsLoading is computed from Icon, so its change is raised here.
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        public MessageDialogButtonEnum Button
        {
            get => _button;
            set
            {
                Set(nameof(Button), ref _button, value);
                // The four button properties derive from Button; they are raised even when Set
                // found no change.
                RaisePropertyChanged(nameof(PositiveText));
                RaisePropertyChanged(nameof(NegativeText));
                RaisePropertyChanged(nameof(HasPositiveButton));
                RaisePropertyChanged(nameof(HasNegativeButton));
            }
        }

        public bool IsLoading => Icon == MessageDialogIconEnum.Loading;

        /// <summary>
        /// YES for the yes/no and yes/cancel dialogs, OK for a plain one, none for Cancel only.
        /// </summary>
        public string PositiveText
        {
            get
            {
                switch (Button)
                {
                    case MessageDialogButtonEnum.YesNo:
                    case MessageDialogButtonEnum.YesCancel:
                        return Resource.YES;
                    case MessageDialogButtonEnum.Ok:
                        return Resource.OK;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Relies on PositiveText being null for Cancel and for any value not listed.
        /// </summary>
        public bool HasPositiveButton => PositiveText != null;

        /// <summary>
        /// NO for yes/no, CANCEL for yes/cancel and for Cancel alone, none for Ok.
        /// </summary>
        public string NegativeText
        {
            get
            {
                switch (Button)
                {
                    case MessageDialogButtonEnum.YesNo:
                        return Resource.NO;
                    case MessageDialogButtonEnum.YesCancel:
                    case MessageDialogButtonEnum.Cancel:
                        return Resource.CANCEL;
                    default:
                        return null;
                }
            }
        }

        public bool HasNegativeButton => NegativeText != null;
    }
}
