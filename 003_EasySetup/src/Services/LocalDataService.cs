using EasySetup.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;

namespace EasySetup.Services;

/// <summary>
/// Implementation of the device repository.
/// </summary>
public class LocalDataService : BaseDataService
{
    private readonly IKmInstallIniReaderService _kmInstallIniReaderService;

    public LocalDataService(IKmInstallIniReaderService kmInstallIniReaderService)
    {
        _kmInstallIniReaderService = kmInstallIniReaderService;
    }

    /// <summary>
    /// The package root is taken as two levels up from the working directory. The model argument is
    /// not used, so every component found there is returned.
    /// </summary>
    public override async Task<List<Component>> RetrieveComponents(string model)
    {
        // Switching to a background thread to avoid a stutter / hang caused by file scanning
        return await Task.Run(() =>
        {
            // The path where framework folder is located
            var baseDir = Path.GetFullPath(Path.Combine("..", ".."));
            var supportedComponents = _kmInstallIniReaderService.GetSupportedComponents(baseDir);
            return Task.FromResult(supportedComponents);
        });
    }

    public override Task<List<Device>> RetrieveModels()
    {
        // Throws FileNotFoundException before parsing when the ini file is missing. Parser errors
        // propagate from GetSupportedModels.
        var iniLocation = Path.GetFullPath(Path.Combine("..", "..","KmInstall4.ini"));
        if (!File.Exists(iniLocation))
        {
            throw new FileNotFoundException("Cannot locate KMInstall4.ini: " + iniLocation);
        }

        var supportedModels = _kmInstallIniReaderService.GetSupportedModels(iniLocation);
        return Task.FromResult(supportedModels);
    }
}
