using CommunityToolkit.Mvvm.Messaging.Messages;
using EasySetup.Models;

namespace EasySetup.Messages;

/// <summary>
/// Asks for the device selected in discovery.
/// </summary>
public class SelectedDeviceRequestMessage : RequestMessage<Device>
{
}
