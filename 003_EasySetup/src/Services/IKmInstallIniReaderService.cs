using System.Collections.Generic;
using EasySetup.Models;

namespace EasySetup.Services;

public interface IKmInstallIniReaderService
{
    /// <summary>
    /// Both methods return a List, so a caller can change the result.
    /// </summary>
    List<Device> GetSupportedModels(string iniLocation);

    List<Component> GetSupportedComponents(string searchPath);
}
