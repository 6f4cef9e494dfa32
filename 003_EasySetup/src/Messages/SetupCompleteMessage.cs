namespace EasySetup.Messages;

/// <summary>
/// Tells that setup is complete, so closing needs no confirmation.
/// </summary>
public class SetupCompleteMessage
{
}
