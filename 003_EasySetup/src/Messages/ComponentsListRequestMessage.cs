using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Collections.Generic;
using EasySetup.ViewModels;

namespace EasySetup.Messages;

/// <summary>
/// Asks for the components chosen for installation.
/// </summary>
public class ComponentsListRequestMessage : RequestMessage<List<ComponentViewModel>>
{
}
