using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Collections.Generic;
using EasySetup.Models;

namespace EasySetup.Messages;

/// <summary>
/// Asks for the install operations of the chosen components.
/// </summary>
public class OperationListRequestMessage : RequestMessage<List<Operation>>
{
}
