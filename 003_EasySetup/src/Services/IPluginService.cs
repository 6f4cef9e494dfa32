using System.Collections.Generic;
using EasySetup.Models;

namespace EasySetup.Services;

public interface IPluginService
{
    /// <summary>
    /// Takes two file locations and the printer the plugins are retrieved for.
    /// </summary>
    List<Plugin> RetrievePlugins(string datFileLocation, string strFileLocation, Device printer);

    bool Enable(string deviceName, string pluginLocation);
}
