using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class PackageGeneratorServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ddc-package-" + Guid.NewGuid());
        /// <summary>
        /// One instance throughout, so the key in the manifest is the key that encrypted the
        /// passwords.
        /// </summary>
        private readonly AesGcmEncryptionService _encryption = new AesGcmEncryptionService();

        public void Dispose() => Directory.Delete(_folder, true);

        private DriverTask Task(string name, string model)
        {
            var driverFolder = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.Combine(driverFolder, "PrnDrv", "64bit"));
            File.WriteAllText(Path.Combine(driverFolder, "PrnDrv", "64bit", "OEMSETUP.INF"), name);
            return new DriverTask
            {
                Type = DriverAction.Install,
                Driver = new Driver { Name = name, Version = "1.0", ActualLocation = driverFolder },
                Printer = new Printer { Name = model },
                Settings = new DriverTaskSettings { LockSettingInfo = new LockSettingInfo { LockSettingPassword = _encryption.EncryptionCheck("pw") } },
            };
        }

        private DriverTaskHolder Holder() => new DriverTaskHolder
        {
            DriverTasks = new List<DriverTask> { Task("KX DRIVER", "M1"), Task("GX DRIVER", "M2") },
            Silent = true,
            UserName = "admin",
            Password = _encryption.EncryptionCheck("secret"),
        };

        [Fact]
        public async Task WritesTheTasksAndTheirDriverFilesWithProgressToOneHundred()
        {
            var output = Path.Combine(_folder, "package.exe");
            var generator = new PackageGeneratorService(_encryption, new TasksService());
            var progress = new List<int>();
            generator.ProgressEvent += (sender, args) => progress.Add(args.Progress);

            await generator.Generate(Holder(), output, false, CancellationToken.None);

            using (var archive = ZipFile.OpenRead(output))
            {
                // The second task's files go under Drivers/2. Each INF holds its driver's name, so
                // a mix-up shows.
                Assert.Equal("GX DRIVER", new StreamReader(archive.GetEntry("Drivers/2/PrnDrv/64bit/OEMSETUP.INF").Open()).ReadToEnd());
                var manifest = JObject.Parse(new StreamReader(archive.GetEntry(PackageGeneratorService.ManifestName).Open()).ReadToEnd());
                Assert.True((bool)manifest["Silent"]);
                // The manifest carries the key as Base64.
                Assert.Equal(Convert.ToBase64String(_encryption.Key), (string)manifest["Key"]);
                Assert.StartsWith(AesGcmEncryptionService.EncryptedPrefix, (string)manifest["Password"]);
                var tasks = (JArray)manifest["DriverTasks"];
                // ActualLocation is rewritten from the temp folder to the path inside the archive.
                Assert.Equal(new[] { "Drivers/1", "Drivers/2" }, tasks.Select(t => (string)t["Driver"]["ActualLocation"]));
                Assert.Equal("M1", (string)tasks[0]["Printer"]["Name"]);
                // The manifest plus one INF per task and nothing else.
                Assert.Equal(3, archive.Entries.Count);
            }
            // Progress never goes down.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public async Task CancelledGenerationLeavesNoPackage()
        {
            var output = Path.Combine(_folder, "package.exe");
            var generator = new PackageGeneratorService(_encryption, new TasksService());
            using (var cancellation = new CancellationTokenSource())
            {
                // Cancelled once the manifest is written, before the driver files.
                generator.ProgressEvent += (sender, args) => cancellation.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => generator.Generate(Holder(), output, false, cancellation.Token));
            }
            // A cancelled run must remove the partly written package.
            Assert.False(File.Exists(output));
        }
    }
}
