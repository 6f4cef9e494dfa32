using System.Runtime.InteropServices;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// The processor architecture of this PC's operating system.
    /// </summary>
    public class SystemUtility
    {
        public bool Is64Bit => RuntimeInformation.OSArchitecture == Architecture.X64;

        public bool IsArm => RuntimeInformation.OSArchitecture == Architecture.Arm64 || RuntimeInformation.OSArchitecture == Architecture.Arm;
    }
}
