namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Asks the named view model to return to its defaults.
    /// </summary>
    public class ResetViewModelMessage
    {
        public ViewModelName ViewModelName { get; }

        public ResetViewModelMessage(ViewModelName viewModelName)
        {
            ViewModelName = viewModelName;
        }
    }
}
