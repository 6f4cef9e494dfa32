using System;

namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// Progress of a package generation, 0 to 100.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int Progress { get; set; }

        public ProgressEventArgs(int progress)
        {
            Progress = progress;
        }
    }
}
