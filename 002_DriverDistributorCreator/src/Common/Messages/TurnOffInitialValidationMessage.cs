namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Turns the first-display validation of a settings step (Target, e.g. "LockSetting") off or on.
    /// </summary>
    public class TurnOffInitialValidationMessage
    {
        public bool IsTurnedOff { get; }

        public string Target { get; }

        public TurnOffInitialValidationMessage(bool isTurnedOff, string target)
        {
            IsTurnedOff = isTurnedOff;
            Target = target;
        }
    }
}
