using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EasySetup.Models;

namespace EasySetup.Services;

public interface IInstallationService
{
    Task<OperationStatus> Install(Operation operation);

    /// <summary>
    /// The token comes before includeUtilities, so pass the arguments in that order.
    /// </summary>
    Task<IEnumerable<Component>> GetInstalledList(CancellationToken ct, bool includeUtilities);

    IEnumerable<Component> GetInstalledUtilities();

    int GetFontsStatus();
}
