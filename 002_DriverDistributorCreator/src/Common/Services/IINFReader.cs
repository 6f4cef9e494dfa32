using System.Collections.Generic;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Reads the name, version and models of a printer driver setup information (INF) file.
    /// </summary>
    public interface IINFReader
    {
        string GetName(string infLocation);

        string GetVersion(string infLocation);

        IEnumerable<INFModel> GetModels(string infLocation, bool includeDuplicates);
    }
}
