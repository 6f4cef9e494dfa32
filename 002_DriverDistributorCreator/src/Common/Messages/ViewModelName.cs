namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Names the view model a ResetViewModelMessage is meant for.
    /// </summary>
    public enum ViewModelName
    {
        ADD_DRIVER_WIZARD_VIEW_MODEL,
        DriverSelection,
        DriverSelectionOnlineSource,
        DRIVER_INF_SOURCE_SELECTION,
        DeviceSelectionViewModel,
        ServerConfiguration,
        DriverConfigurationScreen,
        DestinationSettings,
        AgentSettings,
        BasicSettings,
        LockSettings,
        PasswordProtectSettings,
        DeleteDriverScreenViewModel
    }
}
