using System.Collections.Generic;
using System.Linq;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Creator.Services;
using DriverDistributor.Creator.ViewModels;
using DriverDistributor.Creator.ViewModels.DriverSelection;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class DriverListTests
    {
        /// <summary>
        /// Location ends in the file name, and the language filter below reads only that name.
        /// </summary>
        private static Driver Driver(string name, string file, params string[] models) => new Driver
        {
            Name = name,
            Version = "1.0",
            Location = "https://host/components/S1/" + file,
            Models = models.ToList()
        };

        [Fact]
        public void OnlineDriversAreFilteredByLanguageAndSearchedByModel()
        {
            var viewModel = new DriverSelectionOnlineSourceSelectionViewModel(new DAMDriverRetrieverService());
            // Nothing but the "_jp" in its file name marks this driver as Japanese.
            viewModel.Drivers.Add(Driver("KX DRIVER", "kx_jp.zip", "ModelJ"));
            viewModel.Drivers.Add(Driver("KX DRIVER", "kx.zip", "LBP6030"));
            viewModel.Drivers.Add(Driver("GX DRIVER", "gx.zip", "Other"));

            viewModel.SelectedFilter = Resource.JAPANESE;
            Assert.Equal("kx_jp.zip", viewModel.DriversToDisplay.Single().Location.Split('/').Last());

            viewModel.SelectedFilter = Resource.OVERSEAS;
            // OVERSEAS shows the two drivers without "_jp".
            Assert.Equal(2, viewModel.DriversToDisplay.Count);

            viewModel.SelectedFilter = Resource.ALL;
            // Lower case "lbp" must find "LBP6030", so the search ignores case. The search applies
            // under the ALL filter.
            viewModel.SearchKeyword = "lbp";
            viewModel.TriggerSearchCommand.Execute(null);
            Assert.Equal("LBP6030", viewModel.DriversToDisplay.Single().Models.Single());

            viewModel.CancelSearchCommand.Execute(null);
            // Cancel brings back all three under the current filter.
            Assert.Equal(3, viewModel.DriversToDisplay.Count);
        }

        [Fact]
        public void DevicesOfTheChosenDriverAreListedSearchedAndSelected()
        {
            var retriever = new DAMDriverRetrieverService();
            // Only ModelA has a known picture URL.
            retriever.ImageUrlDict.Add("ModelA", "https://host/images/S1/ModelA.png");
            var viewModel = new DeviceSelectionViewModel(retriever);

            Messenger.Default.Send(new SelectedDriverMessage(Driver("KX DRIVER", "kx.zip", "ModelA", "Universal Print Driver", "ModelB")));

            // "Universal Print Driver" is dropped from the device list.
            Assert.Equal(new[] { "ModelA", "ModelB" }, viewModel.Devices.Select(d => d.Name));
            Assert.Equal("https://host/images/S1/ModelA.png", viewModel.Devices[0].Image);
            // Models missing from ImageUrlDict get the uncategorized_images URL on the default DAM
            // host.
            Assert.Equal("https://dam.vendor.example/content/dam/gdam_api/web_installer/uncategorized_images/ModelB.png", viewModel.Devices[1].Image);

            viewModel.SearchCommand.Execute("modelb");
            var device = viewModel.DevicesToDisplay.Single();

            // Next stays disabled until a device is selected.
            Assert.False(viewModel.IsNextButtonEnabled);
            viewModel.SelectDeviceCommand.Execute(device);
            Assert.True(device.IsSelected);
            Assert.True(viewModel.IsNextButtonEnabled);

            // The reset empties the list and forgets the chosen driver.
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DeviceSelectionViewModel));
            Assert.Empty(viewModel.Devices);
            Assert.Null(viewModel.SelectedDriver);
        }
    }
}
