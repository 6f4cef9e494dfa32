namespace EasySetup.Models;

public enum OperationType
{
    /// <summary>
    /// INSTALL comes first, so it is the default (zero) value.
    /// </summary>
    INSTALL,
    UNINSTALL
}
