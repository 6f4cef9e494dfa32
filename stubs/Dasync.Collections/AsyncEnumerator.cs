// Stand-in for Dasync.Collections' AsyncEnumerator (AsyncEnumerator package, not served here): runs the
// producer function on the first MoveNextAsync and pauses it at each ReturnAsync until the next one.
// Break() ends the sequence by throwing AsyncEnumerationCanceledException, which the enumerator absorbs.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dasync.Collections;

public class AsyncEnumerator<T> : IAsyncEnumerator<T>
{
    private readonly Func<Yield, Task> _enumerationFunction;
    private Task? _producer;
    private TaskCompletionSource<bool> _moved = NewSource<bool>();
    private TaskCompletionSource<bool>? _resume;

    public AsyncEnumerator(Func<Yield, Task> enumerationFunction)
    {
        _enumerationFunction = enumerationFunction ?? throw new ArgumentNullException(nameof(enumerationFunction));
    }

    public T Current { get; private set; } = default!;

    public ValueTask<bool> MoveNextAsync()
    {
        _moved = NewSource<bool>();
        var moved = _moved.Task;
        if (_producer == null)
        {
            _producer = RunAsync();
        }
        else if (_resume != null)
        {
            var resume = _resume;
            _resume = null;
            resume.SetResult(true);
        }
        else
        {
            _moved.TrySetResult(false);
        }
        return new ValueTask<bool>(moved);
    }

    public async ValueTask DisposeAsync()
    {
        // A producer paused at ReturnAsync is stopped the way Break stops it.
        if (_resume != null)
        {
            var resume = _resume;
            _resume = null;
            resume.SetException(new AsyncEnumerationCanceledException());
        }
        if (_producer != null)
        {
            try
            {
                await _producer.ConfigureAwait(false);
            }
            catch
            {
                // Already passed to the consumer through MoveNextAsync.
            }
        }
    }

    private async Task RunAsync()
    {
        try
        {
            await _enumerationFunction(new Yield(this)).ConfigureAwait(false);
        }
        catch (AsyncEnumerationCanceledException)
        {
            // Break() was called.
        }
        catch (Exception ex)
        {
            _moved.TrySetException(ex);
            return;
        }
        _moved.TrySetResult(false);
    }

    private Task OnReturn(T item)
    {
        Current = item;
        _resume = NewSource<bool>();
        var resume = _resume.Task;
        _moved.SetResult(true);
        return resume;
    }

    private static TaskCompletionSource<TResult> NewSource<TResult>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public class Yield
    {
        private readonly AsyncEnumerator<T> _enumerator;

        internal Yield(AsyncEnumerator<T> enumerator)
        {
            _enumerator = enumerator;
        }

        public Task ReturnAsync(T item) => _enumerator.OnReturn(item);

        public void Break() => throw new AsyncEnumerationCanceledException();
    }
}
