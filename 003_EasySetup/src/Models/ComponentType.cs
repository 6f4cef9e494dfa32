namespace EasySetup.Models;

/// <summary>
/// Parsed from the "type" text of the data service; lists are sorted in this order.
/// </summary>
public enum ComponentType
{
    UNKNOWN,
    PRINTER,
    SCANNER,
    UTIL,
    APP
}
