/*
 * View model for the add-driver-task wizard. It holds the index of the page being shown and
 * changes it whenever a ChangeAddDriverTaskWizardPageMessage arrives through the default MvvmLight
 * messenger, so other view models can move the wizard without holding a reference to it.
 */
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Creator.ViewModels.DriverSelection;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using Serilog;

namespace DriverDistributor.Creator.ViewModels
{
    public class AddDriverTaskWizardViewModel : ViewModelBase
    {
        #region SelectedPage
        /// <summary>
        /// The <see cref="SelectedPage" /> property's name.
        /// </summary>
        public const string SelectedPagePropertyName = "SelectedPage";

        /// <summary>
        /// Index of the wizard page being displayed. It starts at 0.
        /// </summary>
        private int _selectedPage;

        /// <summary>
        /// Gets the SelectedPage property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public int SelectedPage
        {
            get
            {
                return _selectedPage;
            }

            set
            {
                // MvvmLight's Set raises PropertyChanged only when the value actually changes.
                Set(SelectedPagePropertyName, ref _selectedPage, value);
            }
        }
        #endregion
        #region Private methods
        private void RegisterMessages()
        {
            // The registration is made on Messenger.Default with this instance as recipient, so
            // any sender on the default messenger reaches it.
            Messenger.Default.Register<ChangeAddDriverTaskWizardPageMessage>(
                this,
                ChangeAddDriverTaskWizardPageMessageAction
            );
        }
        private void ChangeAddDriverTaskWizardPageMessageAction(ChangeAddDriverTaskWizardPageMessage message)
        {
            // The page number is taken as given, with no range check against the wizard's pages.
            SelectedPage = message.Page;
        }
        #endregion
        public AddDriverTaskWizardViewModel()
        {
            if (IsInDesignMode)
            {
                SelectedPage = 0;
            }
            // Registration happens in design mode as well as at run time.
            RegisterMessages();
        }
    }
}
