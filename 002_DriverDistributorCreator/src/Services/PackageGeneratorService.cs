using System;
using System.Threading;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Creator.Services
{
    /// <summary>
    /// Builds the self-installing package (.exe, optionally .msi) from the tasks. Not written yet:
    /// both overloads throw NotSupportedException, so generation ends without a package.
    /// </summary>
    public class PackageGeneratorService : IPackageGeneratorService
    {
#pragma warning disable CS0067 // raised once generation is written
        public event EventHandler<ProgressEventArgs> ProgressEvent;
#pragma warning restore CS0067

        public Task Generate(DriverTaskHolder taskHolder, string outputLocation, bool generateMsi, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Package generation is not written yet.");
        }

        public Task Generate(string kddFile, string outputLocation, bool isSilent, bool generateMsi, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Package generation is not written yet.");
        }
    }
}
