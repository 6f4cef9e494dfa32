using System;

namespace EasySetup.Models;

public class OperationStatusChangedEventArgs : EventArgs
{
    public OperationStatus Status { get; set; }

    /// <summary>
    /// Download progress of the current package, 0 to 100.
    /// </summary>
    public float DownloadPercentage { get; set; }

    /// <summary>
    /// Progress of the whole operation, 0 to 100.
    /// </summary>
    public float OverallProgress { get; set; }
}
