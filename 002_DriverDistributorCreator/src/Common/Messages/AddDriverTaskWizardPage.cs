namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Pages of the add-task wizard; each value is the index of its page in the wizard's page
    /// host. BrandSelection is the driver selection step and Categorize the device selection
    /// step: driver selection goes back to Details and on to Categorize, device selection goes
    /// back to BrandSelection and on to OsSelectionView.
    /// </summary>
    public enum AddDriverTaskWizardPage
    {
        SelectDriverAction,
        SELECT_TASK_TYPE,
        AUTO_CREATE_INSTALLABLE_FROM_VENDORS,
        Details,
        BrandSelection,
        Categorize,
        OsSelectionView,
        End
    }
}
