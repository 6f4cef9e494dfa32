using System;

namespace EasySetup.Models;

/// <summary>
/// One install or uninstall of a component for a device.
/// </summary>
public class Operation
{
    public OperationType Type { get; set; }
    public Device Device { get; set; } = new();
    public Component Component { get; set; } = new();
    public OperationStatus Status { get; set; }

    /// <summary>
    /// Raised by the service that runs the operation as its status or progress changes.
    /// </summary>
    public EventHandler<OperationStatusChangedEventArgs>? OperationStatusChanged { get; set; }
}
