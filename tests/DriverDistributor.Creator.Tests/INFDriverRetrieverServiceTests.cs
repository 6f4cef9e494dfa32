using System;
using System.IO;
using System.Linq;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Services;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class INFDriverRetrieverServiceTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ddc-inf-" + Guid.NewGuid());

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// root\PrnDrv\KXDriver\KX.pnf and root\PrnDrv\KXDriver\64bit\OEMSETUP.INF.
        /// </summary>
        private string WritePackage(string driverName)
        {
            var driverFolder = Path.Combine(_root, "PrnDrv", "KXDriver");
            Directory.CreateDirectory(Path.Combine(driverFolder, "64bit"));
            // The .pnf lies beside the platform folder, and that folder becomes the driver's
            // Location.
            File.WriteAllText(Path.Combine(driverFolder, "KX.pnf"), "");
            var inf = Path.Combine(driverFolder, "64bit", "OEMSETUP.INF");
            File.WriteAllText(inf, $@"; printer driver
[Version]
Signature=""$Windows NT$""
Class=Printer
Provider=%Mfg%
DriverVer=03/01/2024,8.4.1.0

[Manufacturer]
%Mfg%=Models,NTamd64

[Models]
""ModelA KX"" = INST_A, USBPRINT\ModelA
%ModelB% = INST_B, USBPRINT\ModelB ; from [Strings]

[Models.NTamd64]
""ModelA KX"" = INST_A, USBPRINT\ModelA

[Strings]
Mfg=""Vendor""
DriverName=""{driverName}""
ModelB=""ModelB KX""
");
            return inf;
        }

        [Fact]
        public async System.Threading.Tasks.Task ReadsTheDriverAndFindsItsPackageFolder()
        {
            var inf = WritePackage("KX DRIVER");
            var driver = (await new INFDriverRetrieverService(new INFReader()).GetDrivers(inf)).Single();

            Assert.Equal("KX DRIVER", driver.Name);
            // DriverVer is "date,version", and only the part after the comma is the version.
            Assert.Equal("8.4.1.0", driver.Version);
            // Only the undecorated [Models] section is read here, so ModelA appears once.
            Assert.Equal(new[] { "ModelA KX", "ModelB KX" }, driver.Models);
            Assert.Equal(Path.Combine(_root, "PrnDrv", "KXDriver"), driver.Location);
        }

        [Fact]
        public async System.Threading.Tasks.Task UnknownDriverNameHasNoLocation()
        {
            var inf = WritePackage("Other driver");
            var driver = (await new INFDriverRetrieverService(new INFReader()).GetDrivers(inf)).Single();

            // Only the driver name differs from the test above, and the package folder is then not
            // found.
            Assert.Null(driver.Location);
        }

        [Fact]
        public void ModelsOfEveryDecorationAreKeptWhenAsked()
        {
            var models = new INFReader().GetModels(WritePackage("KX DRIVER"), true);
            // Passing true also reads [Models.NTamd64], so ModelA appears twice.
            Assert.Equal(new[] { "ModelA KX", "ModelB KX", "ModelA KX" }, models.Select(m => m.Name));
        }
    }
}
