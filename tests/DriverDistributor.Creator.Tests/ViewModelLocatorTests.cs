using DriverDistributor.Creator.ViewModels;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class ViewModelLocatorTests
    {
        [Fact]
        public void ScreensGetTheirViewModelsWithTheirServices()
        {
            var locator = new ViewModelLocator();

            Assert.NotNull(locator.TasksScreen);
            Assert.NotNull(locator.SelectDriverActionScreen);
            Assert.NotNull(locator.DriverSelectionViewModel);
            Assert.NotNull(locator.DriverSelectionOnlineSourceSelectionViewModel);
            Assert.NotNull(locator.DriverSelectionINFSourceSelectionViewModel);
            // The locator returns the same device selection instance on every get.
            Assert.Same(locator.DeviceSelectionViewModel, locator.DeviceSelectionViewModel);
            Assert.NotNull(locator.MessageDialog);
        }
    }
}
