namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Driver source tabs, in the order of the tab host.
    /// </summary>
    public enum Tabs
    {
        Online,
        INF
    }
}
