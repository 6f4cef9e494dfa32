/*
 * Builds a single Driver from a local INF file through IINFReader and then points its Location at
 * a folder holding the matching .pnf file. GetDrivers(string) reads the name, version and model
 * names, GetKXDriverLocation picks the .pnf file name from the driver name, and
 * GetWebPackageLocation searches from the INF's folder upward to the root. The result is returned
 * as an already completed task.
 */
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DriverDistributor.Creator.Services
{
    public class INFDriverRetrieverService : IDriverRetrieverService
    {
        private readonly IINFReader _infReader;
        public INFDriverRetrieverService(IINFReader infReader)
        {
            _infReader = infReader;
        }

        public Task<IList<Driver>> GetDrivers()
        {
            throw new System.NotImplementedException();
        }

        public Task<IList<Driver>> GetDrivers(string infLocation)
        {
            var driver = new Driver()
            {
                Name = _infReader.GetName(infLocation),
                Version = _infReader.GetVersion(infLocation),
                Models = _infReader.GetModels(infLocation, false).Select(x => x.Name).ToList(),
                Location = infLocation
            };

            // Location becomes null when the name is not in the map or no .pnf file is found.
            driver.Location = GetKXDriverLocation(driver);

            var list = new List<Driver> { driver };
            // The work is synchronous; the list is handed back as a completed task.
            var tcs = new TaskCompletionSource<IList<Driver>>();
            tcs.SetResult(list);
            return tcs.Task;
        }

        private string GetKXDriverLocation(Driver driver)
        {
            string subPath;
            Dictionary<string, string> pnfFileName = new Dictionary<string, string>()
            {
                {"KX DRIVER", "KX.pnf" },
                {"GX DRIVER", "GX.pnf" },
                {"KPDL mini-driver", "KPDL.pnf" },
                {"PCL mini-driver", "PCL.pnf" },
                {"FAX Driver", "FAX.pnf" }
            };

            // Driver.Name must match a key exactly, case included.
            if (pnfFileName.TryGetValue(driver.Name, out subPath))
            {
                var guidPath = Path.GetDirectoryName(driver.Location);

                return GetWebPackageLocation(guidPath, subPath);
            }

            return null;
        }

        /// <summary>
        /// Each pass searches the folder and all its subfolders and returns the first folder whose
        /// tree holds the file. Example: with start C:\a\b and the file in C:\a\c, C:\a\b misses,
        /// then C:\a\b\.. finds it and returns "C:\a". Access denied during a search returns null.
        /// </summary>
        private string GetWebPackageLocation(string startLocation, string fileName)
        {
            var location = startLocation;
            var arrive = false;
            do
            {
                string[] pnfFiles;
                try
                {
                    pnfFiles = Directory.GetFiles(location, fileName, SearchOption.AllDirectories);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return null;
                }
                if (pnfFiles.FirstOrDefault() != null)
                {
                    return Path.GetFullPath(location);
                }

                // The root test runs before moving up, so the root itself is searched last before
                // the loop ends.
                arrive = (new DirectoryInfo(location).Parent == null);
                location = Path.Combine(location, "..");
            } while (!arrive);


            return null;
        }

        public Task GetImages()
        {
            throw new System.NotImplementedException();
        }

        public string GetActualImageURL(string model)
        {
            throw new System.NotImplementedException();
        }
    }
}
