using System.Threading.Tasks;
using CommonServiceLocator;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.ViewModels;
using DriverDistributor.Common.Views;
using MaterialDesignThemes.Wpf;

namespace DriverDistributor.Common.Utils
{
    /// <summary>
    /// Opens the shared message dialog in the "MessageDialog" host, which lies over the
    /// "MainDialog" host, so a message can be shown while a main dialog is open.
    /// </summary>
    public static class DialogUtility
    {
        public const string MessageDialogIdentifier = "MessageDialog";

        private static MessageDialogViewModel ViewModel => ServiceLocator.Current.GetInstance<MessageDialogViewModel>();

        /// <summary>
        /// Completes with the text of the button pressed, or the result given to Close.
        /// </summary>
        public static async Task<string> Show(string title, string message, MessageDialogIconEnum icon = MessageDialogIconEnum.Loading, MessageDialogButtonEnum button = MessageDialogButtonEnum.Ok)
        {
            var viewModel = ViewModel;
            viewModel.Title = title;
            viewModel.Message = message;
            viewModel.Icon = icon;
            viewModel.Button = button;

            var result = await DialogHost.Show(new MessageDialog { DataContext = viewModel }, MessageDialogIdentifier);
            return result as string ?? string.Empty;
        }

        /// <summary>
        /// Changes the texts of the open dialog.
        /// </summary>
        public static void Update(string title, string message)
        {
            var viewModel = ViewModel;
            viewModel.Title = title;
            viewModel.Message = message;
        }

        public static void Close(string result)
        {
            DialogHost.Close(MessageDialogIdentifier, result);
        }
    }
}
