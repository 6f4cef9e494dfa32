using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EasySetup.Models;

namespace EasySetup.Services;

/// <summary>
/// Placeholder: the installation of components is not written yet (issues 7 and 8); every member
/// throws NotImplementedException.
/// </summary>
public class InstallationService : IInstallationService
{
    public Task<OperationStatus> Install(Operation operation) =>
        throw new NotImplementedException("InstallationService.Install is not written yet.");

    public Task<IEnumerable<Component>> GetInstalledList(CancellationToken ct, bool includeUtilities) =>
        throw new NotImplementedException("InstallationService.GetInstalledList is not written yet.");

    public IEnumerable<Component> GetInstalledUtilities() =>
        throw new NotImplementedException("InstallationService.GetInstalledUtilities is not written yet.");

    public int GetFontsStatus() =>
        throw new NotImplementedException("InstallationService.GetFontsStatus is not written yet.");
}
