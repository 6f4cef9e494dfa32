using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace EasySetup.Utils;

public static class Retry
{
    /// <summary>
    /// Runs the action until it succeeds, at most maxAttemptCount times, waiting retryInterval
    /// between attempts. When every attempt fails, the last exception is thrown.
    /// </summary>
    public static async Task<T> Do<T>(Func<Task<T>> action, TimeSpan retryInterval, int maxAttemptCount = 3)
    {
        Exception? lastException = null;
        for (int attempt = 0; attempt < maxAttemptCount; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(retryInterval);
            }
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
        }
        ExceptionDispatchInfo.Capture(lastException ?? new ArgumentOutOfRangeException(nameof(maxAttemptCount))).Throw();
        return default;
    }
}
