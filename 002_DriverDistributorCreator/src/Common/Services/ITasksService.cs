using System.Collections.Generic;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Reads and writes session files (.kdd), which hold the task list as JSON.
    /// </summary>
    public interface ITasksService
    {
        List<DriverTask> LoadDriverTaskFile(string fileLocation);

        List<DriverTask> ParseJSON(string fileLocation);

        void SaveDriverTaskFile(List<DriverTask> driverTasks, string fileLocation);
    }
}
