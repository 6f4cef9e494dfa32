namespace EasySetup.Messages;

/// <summary>
/// Moves the stepper to Step, or back from the current step when IsBack is set.
/// </summary>
public class ChangeStepMessage
{
    public ChangeStepMessage(string step, bool isBack = false)
    {
        Step = step;
        IsBack = isBack;
    }

    public string Step { get; }

    public bool IsBack { get; }
}
