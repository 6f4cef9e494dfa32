/*
 * Builds the list of printer drivers offered for distribution from a remote asset host over HTTP,
 * and maps model names to image URLs. GetDrivers checks connectivity, loads a connector client,
 * lists the series folders and fills ImageUrlDict through GetImages. For each series it reads the
 * supported model file names from the images path and the driver assets with metadata from the
 * components path. It keeps Windows or OS-less printer assets and holds one driver per series,
 * name and Japanese flag, the highest version winning. GetActualImageURL reads the map that
 * GetImages fills and falls back to a built URL.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DAMConnector;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Localization;

namespace DriverDistributor.Creator.Services
{
    public class DAMDriverRetrieverService : IDriverRetrieverService
    {
        /// <summary>
        /// Key is an image file name up to its first dot, value its full URL; the first entry for a
        /// key wins, and entries from earlier GetImages calls stay.
        /// </summary>
        public Dictionary<string, string> ImageUrlDict = new Dictionary<string, string>();
        private readonly string DAM_HOST_URL = Properties.Settings.Default.DamHostUrl + "/components";
        private readonly string DAM_HOST_URL_IMAGE = Properties.Settings.Default.DamHostUrl + "/images";
        private DAMConnectorService _client;

        public DAMDriverRetrieverService()
        {

        }

        /// <summary>
        /// True only if some interface is up, is neither tunnel nor loopback, has no "virtual" in
        /// its name or description in any case, and has both received and sent IPv4 bytes.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            //Source: https://stackoverflow.com/questions/4551549/check-network-in-c-sharp-when-network-available-shows-optional-connection/26652039#26652039
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up)
                .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Tunnel && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(i => !i.Name.ToLower().Contains("virtual") && !i.Description.ToLower().Contains("virtual"))
                .Select(i => i.GetIPv4Statistics())
                .Any(i => i.BytesReceived > 0 && i.BytesSent > 0);
        }

        /// <summary>
        /// Replaces _client on every call; GetDrivers and GetImages each call this before using
        /// _client.
        /// </summary>
        private async Task LoadClient()
        {
            HttpClient client = await NetworkService.GetHttpClient(DAM_HOST_URL);
            _client = new DAMConnectorService(client);
        }

        public async Task<IList<Driver>> GetDrivers()
        {
            if (!IsNetworkAvailable())
            {
                // Offline is reported as the same exception type a failed request would give,
                // before any host is contacted.
                throw new HttpRequestException();
            }

            List<Driver> drivers = new List<Driver>();

            await LoadClient();
            var seriesList = await _client.List(DAM_HOST_URL);
            // Awaited, so ImageUrlDict is complete when drivers are returned.
            await GetImages();
            foreach (string series in seriesList)
            {
                //get series supported
                List<string> seriesSupported = new List<string>();
                // The "Common" series, in any case, supports only the generic model and skips the
                // image lookup.
                if (series.Equals("Common", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    seriesSupported.Add(Resource.GENERIC);
                }
                else
                {
                    try
                    {
                        // Model names come from the files in the series image folder; a series
                        // with no images, or whose listing throws, is skipped entirely.
                        seriesSupported = (await _client.List($"{DAM_HOST_URL_IMAGE}/{series}")).ToList();
                        if (!seriesSupported.Any())
                        {
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }

                var driversWithMetadata = await _client.ListWithMetadata($"{DAM_HOST_URL}/{series}");
                foreach (var item in driversWithMetadata)
                {
                    var driver = CreateDriver(item, series);

                    // A missing "type" leaves fileType null, so the Equals below is false and the
                    // asset is dropped.
                    item.Value.TryGetValue("type", out string fileType);
                    if ("PRINTER".Equals(fileType, System.StringComparison.InvariantCultureIgnoreCase) && !driver.Name.Contains("FAX"))
                    {
                        // Duplicates are matched on series, name and Japanese flag, the flags
                        // being read from the Driver.
                        Driver existingDriver = drivers.FirstOrDefault(x => x.Series.Equals(driver.Series) && x.Name.Equals(driver.Name) && x.IsJapanese.Equals(driver.IsJapanese));

                        // OS is matched case-sensitively on lowercase "windows"; an absent OS
                        // counts as Windows.
                        if (string.IsNullOrEmpty(driver.OS) || driver.OS.Contains("windows"))
                        {
                            if (driver.IsWebPackage)
                            {
                                if (driver.IsJapanese) { driver.Models.Add(Resource.GENERIC_J); }
                                else driver.Models.Add(Resource.GENERIC);
                            }
                            else
                            {
                                // Example: "ModelA (J).png" becomes "ModelA (J)" and is kept only
                                // for a Japanese driver; "ModelB.png" becomes "ModelB" and is kept
                                // only for the others.
                                driver.Models = seriesSupported.Select(x => Path.GetFileNameWithoutExtension(x)).ToList();
                                if (driver.IsJapanese)
                                {
                                    driver.Models = driver.Models.Where(x => x.Contains("(J)")).ToList();
                                }
                                else
                                {
                                    driver.Models = driver.Models.Where(x => !x.Contains("(J)")).ToList();
                                }
                            }
                            
                            if (existingDriver != null)
                            {
                                // Versions compare numerically: existing "2.1" against new "2.10"
                                // gives 2.1 < 2.10, so the new one replaces it. A string
                                // System.Version cannot parse throws out of GetDrivers.
                                var existingVersion = new System.Version(existingDriver.Version);
                                var newVersion = new System.Version(driver.Version);

                                if (existingVersion.CompareTo(newVersion) >= 0)
                                {
                                    // An equal or older version is dropped and the loop moves to
                                    // the next asset.
                                    continue;
                                }
                                else
                                {
                                    drivers.Remove(existingDriver);
                                }
                            }

                            drivers.Add(driver);
                        }
                    }
                }
            }

            // Sorted by name, and within one name web packages come first.
            drivers = drivers.OrderBy(o => o.Name).ThenByDescending(q => q.IsWebPackage).ToList();
            return drivers;
        }

        public Task<IList<Driver>> GetDrivers(string infLocation)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Metadata keys that are absent leave the matching fields null; Location is the components
        /// URL plus series plus asset key.
        /// </summary>
        private Driver CreateDriver(KeyValuePair<string, IDictionary<string, string>> assetInfo, string series)
        {
            assetInfo.Value.TryGetValue("name", out string name);
            assetInfo.Value.TryGetValue("version", out string version);
            assetInfo.Value.TryGetValue("os", out string os);
            string location = $"{DAM_HOST_URL}/{series}/{assetInfo.Key}";
            return new Driver
            {
                Name = name,
                Version = version,
                Series = series,
                Location = location,
                OS = os
            };

        }

        public async Task GetImages()
        {
            await LoadClient();
            // Top-level items are folders under the images path, their children the image files.
            var list = await _client.ListRecursive(DAM_HOST_URL_IMAGE);
            foreach (var item in list)
            {
                foreach (var child in item.Children)
                {
                    // Example: child "ModelA.png" in folder "S1" gives key "ModelA" and URL
                    // ".../images/S1/ModelA.png".
                    if (ImageUrlDict.ContainsKey(child.Name.Split('.')[0]) == false)
                        ImageUrlDict.Add(child.Name.Split('.')[0], $"{DAM_HOST_URL_IMAGE}/" + item.Name + "/" + child.Name);
                }
            }
        }

        public string GetActualImageURL(string model)
        {
            string result = "";
            try
            {
                // A model not in the map throws KeyNotFoundException, which the catch turns into
                // the fallback URL.
                result = ImageUrlDict[model];
            }
            catch
            {
                // Drops the last path segment ("images") and appends
                // "/uncategorized_images/<model>.png".
                var strArray = DAM_HOST_URL_IMAGE.Split('/');
                result = DAM_HOST_URL_IMAGE.Replace("/" + strArray[strArray.Count() - 1], string.Empty) + "/uncategorized_images/" + model + ".png";
            }
            return result;
        }


    }
}
