using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EasySetup.Models;
using EasySetup.Services;
using Xunit;

namespace EasySetup.Tests
{
    /// <summary>
    /// Installation through InstallationService: packages served by the DAM stand-in
    /// (stubs/DamServer), the install tool stand-in (stubs/KmToolsStub, copied as kminst64.exe)
    /// logging the commands it gets. The spooler port is the one part that needs Windows, so it
    /// comes through IPortManagerService from a recording double.
    /// </summary>
    [Collection(nameof(WizardJobsCollection))]
    public class InstallationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temp folder, DAM
        /// server, tool log and port double. Dispose deletes them all.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("install-").FullName;
        private readonly HttpListener _server;
        private readonly string _components;
        private readonly string _log;
        private readonly RecordingPortManager _ports = new();
        private readonly InstallationService _service;

        public InstallationTests()
        {
            // The server serves the "dam" folder, so this zip is reachable at
            // /components/S1/KX.zip, which is the URL built into _components below.
            var series = Directory.CreateDirectory(Path.Combine(_folder, "dam", "components", "S1")).FullName;
            using (var zip = ZipFile.Open(Path.Combine(series, "KX.zip"), ZipArchiveMode.Create))
            {
                // The entry path and the pnf's Name match the EntryPoint and Name that the DAM
                // test gives its component.
                using var writer = new StreamWriter(zip.CreateEntry("Kx/Kx.pnf").Open());
                writer.Write("[Information]\nName=KX DRIVER\nCategory=DRIVER\n");
            }
            var port = DamServer.Server.FreePort();
            _server = DamServer.Server.Start(Path.Combine(_folder, "dam"), port);
            _components = $"http://127.0.0.1:{port}/components/S1";

            var tools = Directory.CreateDirectory(Path.Combine(_folder, "Tools")).FullName;
            // The apphost has an .exe suffix only on Windows. It is copied as kminst64.exe on
            // every platform because InstallerLocation points at that name.
            var apphost = OperatingSystem.IsWindows() ? "KmToolsStub.exe" : "KmToolsStub";
            File.Copy(Path.Combine(AppContext.BaseDirectory, apphost), Path.Combine(tools, "kminst64.exe"));
            // The apphost cannot start without its dll, runtimeconfig and deps files beside it.
            foreach (var file in new[] { "KmToolsStub.dll", "KmToolsStub.runtimeconfig.json", "KmToolsStub.deps.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(tools, file));
            }
            // PluginService starts the post-install tool beside the program (here the test output).
            var programTools = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Tools")).FullName;
            // The program's Tools folder is shared by every test in the run, so it is filled only
            // once. The stub stands in for the post-install tool under the name
            // PostInstCore64.exe.
            if (!File.Exists(Path.Combine(programTools, "PostInstCore64.exe")))
            {
                foreach (var file in Directory.GetFiles(tools))
                {
                    File.Copy(file, Path.Combine(programTools, Path.GetFileName(file) == "kminst64.exe" ? "PostInstCore64.exe" : Path.GetFileName(file)), true);
                }
            }
            _log = Path.Combine(_folder, "tool.log");
            // This sets the variable for the whole process. Tools started from it inherit it and
            // log to this test's file. The shared collection keeps tests that change process-wide
            // state from running in parallel.
            Environment.SetEnvironmentVariable("KMTOOLSSTUB_LOG", _log);
            _service = new InstallationService(_ports, new PluginService(new LocalizationService()))
            {
                InstallerLocation = Path.Combine(tools, "kminst64.exe")
            };
        }

        public void Dispose()
        {
            _server.Close();
            // KmTools.Dispose sends QUIT without waiting: let the tool stand-ins started from this folder exit first.
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    if (process.MainModule?.FileName?.StartsWith(_folder) == true) process.WaitForExit(5000);
                }
                catch (Exception)
                {
                    // Processes of other users, or ones that exited meanwhile, are not ours.
                }
            }
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// This keeps only the install commands: the stub's API lines and the closing QUIT are
        /// dropped. If the tool never ran, there is no log and the result is empty.
        /// </summary>
        private string[] Commands() => File.Exists(_log) ? File.ReadAllLines(_log).Where(l => !l.StartsWith("API") && l != "QUIT").ToArray() : Array.Empty<string>();

        /// <summary>
        /// Each operation gets a series of its own, so no two operations share one.
        /// </summary>
        private static Operation NewOperation(Component component) => new()
        {
            Type = OperationType.INSTALL,
            Device = new Device { Name = "M1", Address = "127.0.0.1", Series = "S" + Guid.NewGuid().ToString("N") },
            Component = component
        };

        [Fact]
        public async Task PrinterDriverFromDamIsDownloadedPortedAndInstalled()
        {
            var operation = NewOperation(new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER, PackageUrl = $"{_components}/KX.zip", EntryPoint = "Kx/Kx.pnf" });
            var reports = new List<OperationStatusChangedEventArgs>();
            operation.OperationStatusChanged = (sender, e) => reports.Add(e);
            Assert.Equal(OperationStatus.PENDING, operation.Status);

            var status = await _service.Install(operation);

            Assert.Equal(OperationStatus.INSTALLED, status);
            Assert.Equal(OperationStatus.INSTALLED, operation.Status);
            Assert.Equal(OperationStatus.INSTALLING, reports.First().Status);
            // At least one report is still INSTALLING with the download at 100%, before the final
            // INSTALLED.
            Assert.Contains(reports, r => r.Status == OperationStatus.INSTALLING && r.DownloadPercentage == 100);
            Assert.Equal(OperationStatus.INSTALLED, reports.Last().Status);
            Assert.True(File.Exists(operation.Component.Location));
            // The printer port is added for the device address, once.
            Assert.Equal(new[] { "127.0.0.1" }, _ports.Added);
            // Device M1 with driver KX gives "M1 KX", the name sent to ADDDRV and ADDPRN.
            Assert.Equal("M1 KX", operation.Device.FullName);
            Assert.True(operation.Component.IsDuplexSupported);
            var commands = Commands();
            Assert.Equal($"ADDDRV -d \"M1 KX\" -env \"Windows x64\" -v3 -i \"{operation.Component.Location}\"", commands[0]);
            Assert.Equal("ADDPRN -p \"M1#\\KX\" -d \"M1 KX\" -port \"127.0.0.1\"", commands[1]);
        }

        [Fact]
        public async Task LocalWiaPackageGoesThroughTheTool()
        {
            var pnf = Path.Combine(_folder, "local.pnf");
            File.WriteAllText(pnf, "[Information]");
            var operation = NewOperation(new Component { Name = "WIA Driver", Type = ComponentType.SCANNER, Location = pnf });

            Assert.Equal(OperationStatus.INSTALLED, await _service.Install(operation));
            // Only the start of the line is checked, so anything the tool writes after the path
            // does not matter.
            Assert.StartsWith($"ADDWIA -i \"{pnf}\"", Assert.Single(Commands()));
            Assert.Equal("WIA Driver", operation.Component.FullName);
        }

        [Fact]
        public async Task LocalPackageComponentsAreInstalledWhereTheyLie()
        {
            var root = Path.Combine(_folder, "package");
            DiscoveryAndSelectionTests.Write(Path.Combine(root, "Drv", "KX", "KX.pnf"), "[Version]\nVersion=1\n[Information]\nName=KX DRIVER\nCategory=DRIVER\n");
            DiscoveryAndSelectionTests.Write(Path.Combine(root, "Util", "SM", "SM.pnf"), "[Version]\nVersion=2\n[Information]\nName=Status Monitor\nCategory=UTILITY\n");
            Directory.CreateDirectory(Path.Combine(root, "Setup", "bin"));
            // The current directory is process-wide. It is restored in finally so that a failed
            // read does not leave other tests in the package folder.
            var previous = Environment.CurrentDirectory;
            List<Component> components;
            try
            {
                // -local reads the package two levels up from the working directory.
                Environment.CurrentDirectory = Path.Combine(root, "Setup", "bin");
                components = await new LocalDataService(new KmInstallIniReaderService()).RetrieveComponents("M1");
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }

            // Sorting by type fixes the install order: the driver's ADDDRV must come first in the
            // log and the utility's INSTALL last.
            foreach (var component in components.OrderBy(c => c.Type))
            {
                Assert.Equal(OperationStatus.INSTALLED, await _service.Install(NewOperation(component)));
            }
            var commands = Commands();
            Assert.StartsWith($"ADDDRV -d \"M1 KX\" -env \"Windows x64\" -v3 -i \"{Path.Combine(root, "Drv", "KX", "KX.pnf")}\"", commands[0]);
            Assert.StartsWith($"INSTALL -i \"{Path.Combine(root, "Util", "SM", "SM.pnf")}\"", commands[^1]);
        }

        [Fact]
        public async Task PrinterDriverPluginsForTheModelAreEnabled()
        {
            // The layout is pkg/Kx.pnf beside pkg/Utility/PostInst. Parent turns the created
            // Plugins folder into PostInst.
            var postInst = Directory.CreateDirectory(Path.Combine(_folder, "pkg", "Utility", "PostInst", "Plugins")).Parent!.FullName;
            File.WriteAllText(Path.Combine(postInst, "Plugins", "Plug.dll"), "plugin");
            // Plugin 1 lists M1 among its models and plugin 2 lists only M9. For device M1,
            // exactly one PLUGINS command must therefore be sent.
            File.WriteAllText(Path.Combine(postInst, "KcInst32.dat"),
                "[Plugin]\nPluginCount=2\nSourcePath=Plugins\nPlugName1=%PN1%\nPlugDesc1=%PD1%\nPlugParam1=-a\nPlugFile1=Plug.dll\nPlugModel1=M1, M2\n" +
                "PlugName2=%PN1%\nPlugDesc2=%PD1%\nPlugParam2=-b\nPlugFile2=Plug.dll\nPlugModel2=M9\n");
            File.WriteAllText(Path.Combine(postInst, "Kcinst.str"), "[Strings.u.0009]\nPN1=\"Finisher\"\nPD1=\"Finisher plugin\"\n");
            var pnf = Path.Combine(_folder, "pkg", "Kx.pnf");
            File.WriteAllText(pnf, "[Information]");
            var operation = NewOperation(new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER, Location = pnf });

            Assert.Equal(OperationStatus.INSTALLED, await _service.Install(operation));
            Assert.Equal($"PLUGINS -ENABLE -p \"M1 KX\" -dll \"{Path.Combine(postInst, "Plugins", "Plug.dll")}\"", Commands().Single(c => c.StartsWith("PLUGINS")));
        }

        [Theory]
        [InlineData(0, OperationStatus.INSTALLED)]
        [InlineData(3, OperationStatus.FAILED)]
        public async Task InstallerPackageIsRunAndItsExitCodeDecides(int exitCode, OperationStatus expected)
        {
            var installer = Path.Combine(_folder, "setup.exe");
            // This is a shell script under an .exe name and needs the Unix execute bit. Its exit
            // code decides the result: 0 gives INSTALLED, 3 gives FAILED.
            File.WriteAllText(installer, $"#!/bin/sh\nexit {exitCode}\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var operation = NewOperation(new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER, Location = installer });

            Assert.Equal(expected, await _service.Install(operation));
            // An installer package bypasses both the tool and the port: neither is used.
            Assert.Empty(Commands());
            Assert.Empty(_ports.Added);
        }

        [Theory]
        [InlineData("download")]
        [InlineData("tool")]
        [InlineData("port")]
        public async Task FailureOfAnyStepFailsTheOperation(string failing)
        {
            // Only the download case asks for missing.zip, which the server does not have.
            var operation = NewOperation(new Component { Name = "KX DRIVER", Type = ComponentType.PRINTER, PackageUrl = $"{_components}/{(failing == "download" ? "missing.zip" : "KX.zip")}", EntryPoint = "Kx/Kx.pnf" });
            OperationStatus last = OperationStatus.PENDING;
            operation.OperationStatusChanged = (sender, e) => last = e.Status;
            if (failing == "tool")
            {
                // The tool case points at a file that does not exist.
                _service.InstallerLocation = Path.Combine(_folder, "none.exe");
            }
            // The port case makes the double report failure.
            _ports.Result = failing != "port";

            Assert.Equal(OperationStatus.FAILED, await _service.Install(operation));
            Assert.Equal(OperationStatus.FAILED, last);
            Assert.Equal(OperationStatus.FAILED, operation.Status);
            // In none of the three cases may a printer be added.
            Assert.DoesNotContain(Commands(), c => c.StartsWith("ADDPRN"));
        }

        private class RecordingPortManager : IPortManagerService
        {
            public List<string> Added { get; } = new();
            public bool Result { get; set; } = true;

            public bool AddNetworkPort(string ipAddress, bool isSNMPDisabled = false)
            {
                // The address is recorded even when Result reports failure.
                Added.Add(ipAddress);
                return Result;
            }
        }
    }
}
