/*
 * Contract for reading, adding and removing recent file entries, each identified by its location.
 */
using System.Collections.Generic;
using DriverDistributor.Creator.Models;

namespace DriverDistributor.Creator.Services
{
    public interface IHistoryService
    {
        List<RecentFile> Retrieve();

        void Save(string location);

        void Delete(string location);
    }
}
