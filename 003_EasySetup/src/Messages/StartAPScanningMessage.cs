namespace EasySetup.Messages;

/// <summary>
/// Starts scanning the access points.
/// </summary>
public class StartAPScanningMessage
{
}
