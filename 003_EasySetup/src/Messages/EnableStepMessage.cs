namespace EasySetup.Messages;

/// <summary>
/// Enables the stepper whose Tag is Step.
/// </summary>
public class EnableStepMessage
{
    public EnableStepMessage(string step)
    {
        Step = step;
    }

    public string Step { get; }
}
