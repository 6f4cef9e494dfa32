using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using Newtonsoft.Json;
using Serilog;

namespace DriverDistributor.Creator.Services
{
    /// <summary>
    /// Writes the package at the chosen path: a zip archive holding "package.json" (the run-as
    /// account, the silent flag, the key the passwords were encrypted with and the tasks) and, under
    /// "Drivers\&lt;n&gt;\", the driver folder of each task, whose ActualLocation in the manifest
    /// then names that folder. Progress goes from 0 to 100 over the files written; a cancelled or
    /// failed run leaves no file behind.
    /// </summary>
    public class PackageGeneratorService : IPackageGeneratorService
    {
        public const string ManifestName = "package.json";
        public const string DriversFolder = "Drivers";

        private readonly IAesGcmEncryptionService _aesGcmEncryptionService;
        private readonly ITasksService _tasksService;

        public event EventHandler<ProgressEventArgs> ProgressEvent;

        public PackageGeneratorService(IAesGcmEncryptionService aesGcmEncryptionService, ITasksService tasksService)
        {
            _aesGcmEncryptionService = aesGcmEncryptionService;
            _tasksService = tasksService;
        }

        public Task Generate(DriverTaskHolder taskHolder, string outputLocation, bool generateMsi, CancellationToken cancellationToken)
        {
            return Task.Run(() => Write(taskHolder, outputLocation, generateMsi, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Generates from a saved session; its passwords go into the package as the file holds them.
        /// </summary>
        public Task Generate(string kddFile, string outputLocation, bool isSilent, bool generateMsi, CancellationToken cancellationToken)
        {
            var driverTasks = _tasksService.LoadDriverTaskFile(kddFile) ?? throw new InvalidDataException("Unable to read " + kddFile);
            return Generate(new DriverTaskHolder { DriverTasks = driverTasks, Silent = isSilent }, outputLocation, generateMsi, cancellationToken);
        }

        private void Write(DriverTaskHolder taskHolder, string outputLocation, bool generateMsi, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The manifest is written from a copy, whose driver locations are changed to the
            // package's folders; tasks sharing a driver folder share it in the package too.
            var tasks = JsonConvert.DeserializeObject<List<DriverTask>>(JsonConvert.SerializeObject(taskHolder.DriverTasks));
            var folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var driver in tasks.Select(t => t.Driver).Where(d => !string.IsNullOrEmpty(d?.ActualLocation)))
            {
                if (!folders.TryGetValue(driver.ActualLocation, out var packageFolder))
                {
                    packageFolder = DriversFolder + "/" + (folders.Count + 1);
                    folders.Add(driver.ActualLocation, packageFolder);
                }
                driver.ActualLocation = packageFolder;
            }

            var files = folders.SelectMany(f => Directory.EnumerateFiles(f.Key, "*", SearchOption.AllDirectories)
                .Select(file => (Source: file, Entry: f.Value + "/" + Path.GetRelativePath(f.Key, file).Replace('\\', '/'))))
                .ToList();
            int total = files.Count + 1;
            int done = 0;
            int reported = -1;

            try
            {
                using (var stream = new FileStream(outputLocation, FileMode.Create))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    var manifest = new
                    {
                        taskHolder.Silent,
                        taskHolder.DomainName,
                        taskHolder.UserName,
                        taskHolder.Password,
                        Key = Convert.ToBase64String(_aesGcmEncryptionService.Key),
                        DriverTasks = tasks
                    };
                    using (var writer = new StreamWriter(archive.CreateEntry(ManifestName).Open()))
                    {
                        writer.Write(JsonConvert.SerializeObject(manifest, Formatting.Indented));
                    }
                    Report(++done, total, ref reported);

                    foreach (var file in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        archive.CreateEntryFromFile(file.Source, file.Entry);
                        Report(++done, total, ref reported);
                    }
                }
            }
            catch
            {
                File.Delete(outputLocation);
                throw;
            }

            if (generateMsi)
            {
                // No MSI authoring tool is part of the program, so only the package above is written.
                Log.Warning("MSI output was asked for {Output}; only the package is written", outputLocation);
            }
            Log.Information("Package of {Count} tasks written to {Output}", tasks.Count, outputLocation);
        }

        private void Report(int done, int total, ref int reported)
        {
            var progress = done * 100 / total;
            if (progress != reported)
            {
                reported = progress;
                ProgressEvent?.Invoke(this, new ProgressEventArgs(progress));
            }
        }
    }
}
