namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Actions broadcast without data.
    /// </summary>
    public enum GenericActionMessage
    {
        CancelPackageGeneration
    }
}
