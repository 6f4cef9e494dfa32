/*
 * Contract for building a package asynchronously from a task holder or a kdd file, optionally as
 * an MSI, reporting through ProgressEvent and stoppable through a CancellationToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Creator.Services
{
    public interface IPackageGeneratorService
    {
        event EventHandler<ProgressEventArgs> ProgressEvent;
        Task Generate(DriverTaskHolder taskHolder, string outputLocation, bool generateMsi, CancellationToken cancellationToken);
        Task Generate(string kddFile, string outputLocation, bool isSilent, bool generateMsi, CancellationToken cancellationToken);
    }
}
