using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.ViewModels;
using DriverDistributor.Creator.Services;
using DriverDistributor.Creator.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    /// <summary>
    /// The pages talk through Messenger.Default, as in the program; no test here sends the
    /// AddSource/Next/Init steps, which would start a catalogue fetch in the locator's view models.
    /// </summary>
    public class AddDriverTaskTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own folder, and Dispose
        /// removes it.
        /// </summary>
        private readonly string _driverFolder = Path.Combine(Path.GetTempPath(), "ddc-wizard-" + Guid.NewGuid());

        public void Dispose()
        {
            // Some tests never create the folder, so Delete would throw without this check.
            if (Directory.Exists(_driverFolder)) Directory.Delete(_driverFolder, true);
        }

        [Fact]
        public void WizardPagesEndInTheTaskTheyDescribe()
        {
            // Made 64bit first on purpose: the OsList assertion below expects name order, not
            // creation order.
            Directory.CreateDirectory(Path.Combine(_driverFolder, "PrnDrv", "KXDriver", "64bit"));
            Directory.CreateDirectory(Path.Combine(_driverFolder, "PrnDrv", "KXDriver", "32bit"));
            var wizard = new AddDriverTaskWizardViewModel();
            var task = new DriverConfigurationViewModel();
            // Sent after both view models exist, because a messenger delivers only to recipients
            // already registered.
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DriverConfigurationScreen));

            // Choosing an action moves the wizard on to the task type page, which the next
            // assertion checks.
            new SelectDriverActionScreenViewModel { SelectedAction = DriverAction.Install }.NextCommand.Execute(null);
            Assert.Equal((int)AddDriverTaskWizardPage.SELECT_TASK_TYPE, wizard.SelectedPage);

            // The action is set on the configuration screen itself before its command runs, and it
            // decides which page follows.
            task.Action = DriverAction.BACKUP_MULTIPLE;
            task.SelectTaskTypeCommand.Execute(null);
            Assert.Equal((int)AddDriverTaskWizardPage.Details, wizard.SelectedPage);
            task.FilterType = "Model";
            task.FilterValue = "M1";

            // ActualLocation is the folder that holds PrnDrv, and the platform list comes from the
            // folders found under it.
            Messenger.Default.Send(new SelectedDriverMessage(new Driver { Name = "KX DRIVER", OS = "windows", ActualLocation = _driverFolder }));
            Messenger.Default.Send(new SelectedDeviceMessage(new DeviceViewModel { Name = "M1", Image = "M1.png" }));
            Assert.Equal(new[] { "32bit", "64bit" }, task.OsList);
            task.SelectedOs = "64bit";
            task.Settings.LockSettingInfo.WithPassword = true;
            task.SetPassword("LockSettingPassword", "pw");

            var driverTask = task.CreateDriverTask();
            // FilterType, a space, then the action name: "Model" + " " + "BACKUP_MULTIPLE".
            Assert.Equal("Model BACKUP_MULTIPLE", driverTask.FilterTypePlusType);
            Assert.Equal("M1", driverTask.Printer.Name);
            Assert.Equal("64bit", driverTask.Driver.OS);
            // A password given through SetPassword ends up unchanged in the task's lock settings.
            Assert.Equal("pw", driverTask.Settings.LockSettingInfo.LockSettingPassword);
        }

        [Fact]
        public async Task TwoTasksOnOneCatalogueDriverKeepTheirOwnPlatformAndFolder()
        {
            var locator = new ViewModelLocator();
            // One Driver object serves both runs and its ActualLocation is overwritten, so each
            // task must hold its own platform and folder.
            var catalogueDriver = new Driver { Name = "KX DRIVER", Version = "1.0", Location = "https://host/components/S1/kx.zip" };
            var tasks = new List<DriverTask>();
            foreach (var os in new[] { "32bit", "64bit" })
            {
                // Each wizard run copies the driver into a new folder, sets it and sends it on, as DriverSelectionViewModel does.
                catalogueDriver.ActualLocation = Path.Combine(_driverFolder, os);
                // Layout <ActualLocation>/<os>/OEMSETUP.INF, with the platform name as the file
                // text so the two copies differ.
                Directory.CreateDirectory(Path.Combine(catalogueDriver.ActualLocation, os));
                File.WriteAllText(Path.Combine(catalogueDriver.ActualLocation, os, "OEMSETUP.INF"), os);
                Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DriverConfigurationScreen));
                Messenger.Default.Send(new SelectedDriverMessage(catalogueDriver));
                Messenger.Default.Send(new SelectedDeviceMessage(new DeviceViewModel { Name = "M1" }));
                // Set after the driver message, because the platform list is built from the driver
                // that message carries.
                locator.DriverConfigurationViewModel.SelectedOs = os;
                tasks.Add(locator.DriverConfigurationViewModel.CreateDriverTask());
            }
            Assert.Equal(new[] { "32bit", "64bit" }, tasks.Select(t => t.Driver.OS));

            var output = Path.Combine(_driverFolder, "package.exe");
            await ServiceLocator.Current.GetInstance<IPackageGeneratorService>().Generate(new DriverTaskHolder { DriverTasks = tasks }, output, false, CancellationToken.None);
            using (var archive = ZipFile.OpenRead(output))
            {
                // Driver folders are numbered from 1 in task order. If both tasks pointed at the
                // last folder, both entries would be 64bit.
                Assert.Equal(new[] { "Drivers/1/32bit/OEMSETUP.INF", "Drivers/2/64bit/OEMSETUP.INF" }, archive.Entries.Select(e => e.FullName).Where(n => n.StartsWith("Drivers/")));
            }
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void AnEmptyPasswordStepPassesOnlyWithItsValidationTurnedOff(bool validationOff, bool hasTask)
        {
            var task = new DriverConfigurationViewModel();
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DriverConfigurationScreen));
            // Admin settings marked password protected, yet no password is given.
            var settings = new DriverTaskSettings { PasswordProtectSetting = new PasswordProtectSetting { IsAdminSettingsPasswordProtected = true } };

            // Sent before the settings, so that the setting's validation state is known when they
            // arrive.
            Messenger.Default.Send(new TurnOffInitialValidationMessage(validationOff, "PasswordProtectSetting"));
            Messenger.Default.Send(new SelectedSettingsMessage(settings));

            // With validation on, the empty password makes CreateDriverTask return null.
            Assert.Equal(hasTask, task.CreateDriverTask() != null);
            // The screen keeps its own settings object, not the instance it was sent.
            Assert.NotSame(settings, task.Settings);
        }

        [Fact]
        public void DeleteScreenReturnsTheEditedFilter()
        {
            var screen = new DeleteDriverViewModel();
            Messenger.Default.Send(new ResetViewModelMessage(ViewModelName.DeleteDriverScreenViewModel));
            // The title shown comes from this message, not from the action sent after it.
            Messenger.Default.Send(new UpdateDeleteDriverDialogMessage("Model BACKUP_MULTIPLE", true));
            Messenger.Default.Send(new SelectedDriverActionMessage(DriverAction.BACKUP_MULTIPLE));
            Messenger.Default.Send(new SelectedDeleteDriverMessage("Model", "M1"));
            // Edited after the selection message, and the task must carry the edited value rather
            // than the one sent.
            screen.FilterValue = "M2";

            var driverTask = screen.CreateDriverTask();
            Assert.Equal("Model BACKUP_MULTIPLE", screen.Title);
            Assert.Equal(DriverAction.BACKUP_MULTIPLE, driverTask.Type);
            Assert.Equal("M2", driverTask.FilterValue);
        }
    }
}
