// Stand-in for MaterialDesignThemes (package not served here): one queued snackbar notice.
using System;

namespace MaterialDesignThemes.Wpf;

public class SnackbarMessage
{
    public SnackbarMessage(object content, object? actionContent, Action? actionHandler)
    {
        Content = content;
        ActionContent = actionContent;
        ActionHandler = actionHandler;
    }

    public object Content { get; }

    public object? ActionContent { get; }

    public Action? ActionHandler { get; }
}
