using System;

namespace EasySetup.Messages;

/// <summary>
/// Tells that the page of the view model type Page is now shown.
/// </summary>
public class ChangePageMessage
{
    public ChangePageMessage(Type page)
    {
        Page = page;
    }

    public Type Page { get; }
}
