/*
 * Asynchronous contract for getting drivers, either default or from an INF location, and for model
 * images.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Creator.Services
{
    public interface IDriverRetrieverService
    {
        Task<IList<Driver>> GetDrivers();

        Task<IList<Driver>> GetDrivers(string infLocation);
        string GetActualImageURL(string model);
        Task GetImages();
    }
}
