using System;
using System.Collections.Generic;
using System.IO;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.ViewModels;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class TasksServiceTests
    {
        private static DriverTask Task() => new DriverTask
        {
            Type = DriverAction.Install,
            Driver = new Driver { Name = "KX DRIVER", Version = "1.2", Location = "https://host/s/kx_web_jp.zip", Models = new List<string> { "M1" } },
            Printer = new Printer { Name = "M1", Image = "https://host/i/M1.png" },
            Settings = new DriverTaskSettings { PrinterAddress = "127.0.0.1", LockSettingInfo = new LockSettingInfo { LockSettingPassword = "pw" } },
        };

        [Fact]
        public void SessionFileRoundTrips()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".kdd");
            var service = new TasksService();
            try
            {
                service.SaveDriverTaskFile(new List<DriverTask> { Task() }, path);
                var loaded = Assert.Single(service.LoadDriverTaskFile(path));

                Assert.Equal(DriverAction.Install, loaded.Type);
                Assert.Equal("M1", Assert.Single(loaded.Driver.Models));
                Assert.True(loaded.Driver.IsJapanese);
                Assert.True(loaded.Driver.IsWebPackage);
                // The password comes back as it was written; saving does not encrypt it.
                Assert.Equal("pw", loaded.Settings.LockSettingInfo.LockSettingPassword);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("not json")]
        [InlineData(null)]
        public void UnreadableFileParsesToNull(string content)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".kdd");
            // null means no file is written, so a missing file must also give null.
            if (content != null) File.WriteAllText(path, content);
            try
            {
                Assert.Null(new TasksService().ParseJSON(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GenerationWorksOnADeepCopy()
        {
            var original = new List<DriverTask> { Task() };
            var copy = GenerateDialogViewModel.CopyTasksToTemp(original);

            // Changing the copy must leave the original untouched, down to the nested settings.
            copy[0].Settings.LockSettingInfo.LockSettingPassword = "changed";
            Assert.Equal("pw", original[0].Settings.LockSettingInfo.LockSettingPassword);
        }
    }
}
