namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// What a task does; AddSource, Next and Init are also sent as wizard steps to start the
    /// online catalogue fetch.
    /// </summary>
    public enum DriverAction
    {
        UNDEFINED,
        Install,
        Zip,
        FirmwareUpgrade,
        BACKUP_MULTIPLE,
        CREATE_INSTALLABLE_FROM_VENDOR,
        AddSource,
        Next,
        Init
    }
}
