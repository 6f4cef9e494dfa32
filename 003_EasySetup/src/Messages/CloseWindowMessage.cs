namespace EasySetup.Messages;

/// <summary>
/// Asks the main window to close.
/// </summary>
public class CloseWindowMessage
{
}
