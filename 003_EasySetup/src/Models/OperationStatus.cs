namespace EasySetup.Models;

public enum OperationStatus
{
    /// <summary>
    /// PENDING comes first, so a new status defaults to it.
    /// </summary>
    PENDING,
    INSTALLING,
    INSTALLED,
    FAILED,
    UNINSTALLING,
    UNINSTALLED
}
