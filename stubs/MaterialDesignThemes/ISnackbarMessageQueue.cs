// Stand-in for MaterialDesignThemes' ISnackbarMessageQueue (package not served here).
using System;

namespace MaterialDesignThemes.Wpf;

public interface ISnackbarMessageQueue
{
    void Enqueue(object content, object? actionContent, Action? actionHandler);
}
