using System;
using System.Threading.Tasks;

namespace GrepoBot.Client.Updates;

/// <summary>
/// Runs an update check up to <see cref="MaxAttempts"/> times; the wait before the next attempt
/// doubles after each failure.
/// </summary>
public sealed class UpdateCheckRetryPolicy(int maxAttempts, TimeSpan firstDelay)
{
    public int MaxAttempts { get; } = maxAttempts;

    /// <summary>
    /// Three attempts, 5 s and then 10 s apart.
    /// </summary>
    public static UpdateCheckRetryPolicy CreateDefault() => new(3, TimeSpan.FromSeconds(5));

    /// <summary>
    /// Passes the attempt number (1 to MaxAttempts) to <paramref name="operation"/>. After a failed
    /// attempt that is not the last, <paramref name="onRetry"/> gets the attempt, the error and the
    /// wait before the next one; the last attempt's error is rethrown.
    /// </summary>
    public async Task<T> ExecuteAsync<T>(Func<int, Task<T>> operation, Action<int, Exception, TimeSpan> onRetry)
    {
        var delay = firstDelay;

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await operation(attempt);
            }
            catch (Exception ex) when (attempt < MaxAttempts)
            {
                onRetry(attempt, ex, delay);
            }

            await Task.Delay(delay);
            delay *= 2;
        }
    }
}
