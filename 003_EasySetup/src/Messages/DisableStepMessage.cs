namespace EasySetup.Messages;

/// <summary>
/// Disables the stepper whose Tag is Step.
/// </summary>
public class DisableStepMessage
{
    public DisableStepMessage(string step)
    {
        Step = step;
    }

    public string Step { get; }
}
