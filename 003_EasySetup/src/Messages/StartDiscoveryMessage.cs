namespace EasySetup.Messages;

/// <summary>
/// Starts device discovery.
/// </summary>
public class StartDiscoveryMessage
{
}
