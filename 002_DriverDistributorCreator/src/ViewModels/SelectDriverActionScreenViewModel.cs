/*
 * Records which driver action the user picked in a wizard step and announces the choice through
 * the default MVVM Light messenger. Next sends two messages in order: first a page change, then
 * the chosen action. The page is the vendor auto-create page for CREATE_INSTALLABLE_FROM_VENDOR
 * and task-type selection otherwise. A reset message aimed at the add-driver wizard view model
 * puts the selection back to UNDEFINED.
 */
using System;
using System.Windows;
using CommonServiceLocator;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Utils;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Serilog;

namespace DriverDistributor.Creator.ViewModels
{
    public class SelectDriverActionScreenViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>
        /// Passed to Set so the change notification carries this property name.
        /// </summary>
        public const string SelectedActionPropertyName = "SelectedAction";
        private DriverAction selectedAction;


        public SelectDriverActionScreenViewModel()
        {
            RegisterReceivers();
        }

        public DriverAction SelectedAction
        {
            get => selectedAction;
            set => Set(SelectedActionPropertyName, ref selectedAction, value);
        }

        #endregion

        #region Commands


        private RelayCommand nextcommand;

        /// <summary>
        /// Created on first access and cached. Every action other than the vendor one, UNDEFINED
        /// included, leads to SELECT_TASK_TYPE.
        /// </summary>
        public RelayCommand NextCommand => nextcommand ?? (nextcommand = new RelayCommand(() =>
        {
            if (SelectedAction == DriverAction.CREATE_INSTALLABLE_FROM_VENDOR) Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.AUTO_CREATE_INSTALLABLE_FROM_VENDORS));
            else Messenger.Default.Send(new ChangeAddDriverTaskWizardPageMessage(AddDriverTaskWizardPage.SELECT_TASK_TYPE));

            //Send to the AddDriverWIzardViewModel
            Messenger.Default.Send(new SelectedDriverActionMessage(SelectedAction));
        }));


        private RelayCommand cancelCommand;

        /// <summary>
        /// Closes the "MainDialog" host only when the confirmation returns the localized YES text.
        /// </summary>
        public RelayCommand CancelCommand => cancelCommand ?? (cancelCommand = new RelayCommand(async () =>
        {
            //Confirm close
            if (await DialogUtility.Show(Resource.CLOSE, Resource.CLOSE_DIALOG_MESSAGE, MessageDialogIconEnum.Warning, MessageDialogButtonEnum.YesNo) == Resource.YES) MaterialDesignThemes.Wpf.DialogHost.Close("MainDialog");
        }));

        #endregion

        #region Functionality

        public void RegisterReceivers()
        {
            // Registered in the constructor, so every instance listens for resets.
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        public void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            // Resets meant for other view models are ignored.
            if (message.ViewModelName != ViewModelName.ADD_DRIVER_WIZARD_VIEW_MODEL) return;

            SelectedAction = DriverAction.UNDEFINED;
        }

        #endregion
    }
}
