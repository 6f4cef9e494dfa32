using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// A printer driver offered by the online library or read from a local INF. Location is the
    /// source (download URL or INF path); ActualLocation is the package folder it was copied to.
    /// </summary>
    public class Driver
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Series { get; set; }

        public string Location { get; set; }

        public string OS { get; set; }

        public string ActualLocation { get; set; }

        public List<string> Models { get; set; } = new List<string>();

        /// <summary>
        /// Japanese drivers are told apart by their source file name, e.g. "..._JP.zip" or
        /// "...Japanese...".
        /// </summary>
        [JsonIgnore]
        public bool IsJapanese
        {
            get
            {
                string fileName = Path.GetFileName(Location ?? string.Empty).ToLower();
                return fileName.Contains("jp") || fileName.Contains("japanese");
            }
        }

        /// <summary>
        /// Web packages are whole installer archives (PrnDrv, Utility and Prereq folders), named
        /// "...web..." in the library, rather than a bare driver archive.
        /// </summary>
        [JsonIgnore]
        public bool IsWebPackage
        {
            get
            {
                return Path.GetFileName(Location ?? string.Empty).ToLower().Contains("web");
            }
        }
    }
}
