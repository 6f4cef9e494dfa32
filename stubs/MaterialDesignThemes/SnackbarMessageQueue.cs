// Stand-in for MaterialDesignThemes' SnackbarMessageQueue (package not served here): notices wait in order
// until a Snackbar bound to the queue shows them one at a time.
using System;
using System.Collections.Generic;

namespace MaterialDesignThemes.Wpf;

public class SnackbarMessageQueue : ISnackbarMessageQueue
{
    private readonly Queue<SnackbarMessage> _pending = new();
    private readonly object _lock = new();

    internal event EventHandler? MessageEnqueued;

    public void Enqueue(object content, object? actionContent, Action? actionHandler)
    {
        if (content == null)
            throw new ArgumentNullException(nameof(content));
        lock (_lock)
        {
            _pending.Enqueue(new SnackbarMessage(content, actionContent, actionHandler));
        }
        MessageEnqueued?.Invoke(this, EventArgs.Empty);
    }

    internal SnackbarMessage? TakeNext()
    {
        lock (_lock)
        {
            return _pending.Count > 0 ? _pending.Dequeue() : null;
        }
    }
}
