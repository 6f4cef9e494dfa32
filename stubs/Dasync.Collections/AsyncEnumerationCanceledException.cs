// Stand-in for Dasync.Collections (AsyncEnumerator package, not served here): thrown by Yield.Break() to end
// a sequence; the enumerator catches it.
using System;

namespace Dasync.Collections;

public class AsyncEnumerationCanceledException : OperationCanceledException
{
}
