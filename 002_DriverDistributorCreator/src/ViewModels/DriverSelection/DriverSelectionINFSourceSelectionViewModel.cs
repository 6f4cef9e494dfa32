/*
 * Lets the user pick one INF file, asks the INF driver retriever for the drivers in that file, and
 * keeps the first one as the selected driver. Every assignment to SelectedDriver is broadcast as
 * an InternalSelectedDriverMessage. That way other parts of the wizard learn of a new pick, a
 * failed read or a reset. A ResetViewModelMessage naming this screen clears the path and the
 * driver, which also broadcasts a null driver.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Utils;
using DriverDistributor.Creator.Services;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

namespace DriverDistributor.Creator.ViewModels.DriverSelection
{
    public class DriverSelectionINFSourceSelectionViewModel : ViewModelBase
    {
        private readonly INFDriverRetrieverService _driverRetrieverService;

        public const string INFLocationPropertyName = "INFLocation";
        public const string SelectedDriverPropertyName = "SelectedDriver";

        private string _infLocation = "";
        private Driver _selectedDriver;

        public DriverSelectionINFSourceSelectionViewModel(INFDriverRetrieverService driverRetrieverService)
        {
            _driverRetrieverService = driverRetrieverService;
            RegisterReceivers();
        }

        public string INFLocation
        {
            get => _infLocation;
            set => Set(INFLocationPropertyName, ref _infLocation, value);
        }

        public Driver SelectedDriver
        {
            get => _selectedDriver;
            // The message is sent after Set even when the value is unchanged, so assigning the
            // same driver again still notifies listeners.
            set
            {
                Set(SelectedDriverPropertyName, ref _selectedDriver, value);
                SendSelectedDriverUpdate(_selectedDriver);
            }
        }

        /// <summary>
        /// An empty driver list gives null through FirstOrDefault. Any exception from the retriever
        /// shows the read error and also sets null, so listeners hear about an unreadable file too.
        /// </summary>
        private async Task GetSelectedDriver()
        {
            try
            {
                var drivers = await _driverRetrieverService.GetDrivers(INFLocation);

                SelectedDriver = drivers.FirstOrDefault();
            }
            catch (Exception)
            {
                await DialogUtility.Show(
                    Resource.ERROR,
                    Resource.CANNOT_READ_INF,
                    Common.Models.MessageDialogIconEnum.Exclamation
                    );

                SelectedDriver = null;
            }
        }

        private RelayCommand _selectINFFileCommand;

        public RelayCommand SelectINFFileCommand
        {
            get
            {
                return _selectINFFileCommand
                    ?? (_selectINFFileCommand = new RelayCommand(
                    async () =>
                    {
                        OpenFileDialog dialog = new OpenFileDialog
                        {
                            Filter = "INF files (*.inf)|*.inf"
                        };

                        dialog.ShowDialog();

                        // The dialog result is not checked. A cancelled dialog leaves FileName
                        // empty, so the path and driver stay as they were.
                        if (!string.IsNullOrEmpty(dialog.FileName))
                        {
                            // INFLocation has to be set first because GetSelectedDriver reads it
                            // as the path to parse.
                            INFLocation = dialog.FileName;
                            await GetSelectedDriver();
                        }
                    }));
            }
        }

        public void RegisterReceivers()
        {
            // This runs from the constructor, so reset messages sent before this view model is
            // first created do not reach it.
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        public void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            switch (message.ViewModelName)
            {
                case Common.Messages.ViewModelName.DRIVER_INF_SOURCE_SELECTION:
                    INFLocation = "";
                    SelectedDriver = null;
                    break;
                default:
                    break;
            }
        }

        private void SendSelectedDriverUpdate(Driver selectedDriver)
        {
            Messenger.Default.Send(new Common.Messages.InternalSelectedDriverMessage(selectedDriver));
        }
    }
}
