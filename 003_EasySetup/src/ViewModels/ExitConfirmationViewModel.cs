/*
 * Backs the exit-confirmation dialog: confirming closes the "MainDialog" host with the localized
 * YES text as its result, and cancelling closes the current dialog without a parameter.
 */
using CommunityToolkit.Mvvm.Input;
using EasySetup.Localization;
using EasySetup.Services;
using MaterialDesignThemes.Wpf;
using Serilog;

namespace EasySetup.ViewModels
{
    public partial class ExitConfirmationViewModel
    {
        public ExitConfirmationViewModel()
        {

        }

        [RelayCommand]
        private void ConfirmExit()
        {
            DialogHost.Close("MainDialog", Resource.YES);
        }

        [RelayCommand]
        private void Cancel()
        {
            DialogHost.CloseDialogCommand.Execute(null, null);
        }
    }
}
