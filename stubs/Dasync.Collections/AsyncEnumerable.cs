// Stand-in for Dasync.Collections' AsyncEnumerable (AsyncEnumerator package, not served here): a sequence
// whose items a producer function hands over one by one through yield.ReturnAsync.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections;

public class AsyncEnumerable<T> : IAsyncEnumerable<T>
{
    private readonly Func<AsyncEnumerator<T>.Yield, Task> _enumerationFunction;

    public AsyncEnumerable(Func<AsyncEnumerator<T>.Yield, Task> enumerationFunction)
    {
        _enumerationFunction = enumerationFunction ?? throw new ArgumentNullException(nameof(enumerationFunction));
    }

    public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default) =>
        new AsyncEnumerator<T>(_enumerationFunction);
}
