using System;
using System.Collections.Generic;
using System.IO;
using DriverDistributor.Common.Models;
using Newtonsoft.Json;
using Serilog;

namespace DriverDistributor.Common.Services
{
    public class TasksService : ITasksService
    {
        /// <summary>
        /// Returns null on any read or parse failure; the count is logged only on success.
        /// </summary>
        public List<DriverTask> LoadDriverTaskFile(string fileLocation)
        {
            var driverTasks = ParseJSON(fileLocation);
            if (driverTasks != null)
            {
                Log.Information("Loaded {Count} tasks from {File}", driverTasks.Count, fileLocation);
            }
            return driverTasks;
        }

        /// <summary>
        /// Returns null when the file cannot be read or is not a task list.
        /// </summary>
        public List<DriverTask> ParseJSON(string fileLocation)
        {
            try
            {
                // A file containing only "null" also yields null, with no error logged.
                return JsonConvert.DeserializeObject<List<DriverTask>>(File.ReadAllText(fileLocation));
            }
            catch (Exception e)
            {
                Log.Error(e, "Unable to read the task file {File}", fileLocation);
                return null;
            }
        }

        public void SaveDriverTaskFile(List<DriverTask> driverTasks, string fileLocation)
        {
            // Overwrites the file; write and serialization errors reach the caller.
            File.WriteAllText(fileLocation, JsonConvert.SerializeObject(driverTasks, Formatting.Indented));
        }
    }
}
