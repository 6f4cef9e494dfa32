using System.Collections.Generic;

namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// Everything a package is generated from: the tasks and how the installer runs.
    /// </summary>
    public class DriverTaskHolder
    {
        public List<DriverTask> DriverTasks { get; set; } = new List<DriverTask>();

        public bool Silent { get; set; }

        public string DomainName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
