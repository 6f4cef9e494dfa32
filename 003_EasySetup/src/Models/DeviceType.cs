namespace EasySetup.Models;

public enum DeviceType
{
    /// <summary>
    /// UNKNOWN comes first, so it is the default (zero) value.
    /// </summary>
    UNKNOWN,
    PRINTER,
    THREEINONE,
    FOURINONE
}
