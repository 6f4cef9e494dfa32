/*
 * Named pages whose ordinal values, 0 and 1, ChangePageMessage stores as ints.
 */
namespace DriverDistributor.Creator.Messages
{
    public enum Page{
        WELCOMESCREEN,
        TASKSSCREEN
    }
}
