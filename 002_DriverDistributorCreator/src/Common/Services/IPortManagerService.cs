using System.Collections.Generic;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Printer ports of this PC, through the Windows spooler.
    /// </summary>
    public interface IPortManagerService
    {
        bool IsKcoPort(PortInfo port);

        bool DoesKcoPortExist();

        IEnumerable<PortInfo> GetInstalledPorts();

        bool IsPortInstalled(PortInfo port);

        Task AddNetworkPort(PortInfo port);
    }
}
