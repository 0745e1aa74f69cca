using System;

namespace GrepoBot.Client.Updates;

/// <summary>
/// When the next periodic update check runs, and when failed checks in a row lock the bot.
/// </summary>
public sealed class UpdateCheckSchedule(TimeSpan interval, TimeSpan retryInterval, int failuresBeforeLock)
{
    private int _failuresInARow;

    /// <summary>
    /// A check every 30 minutes, 5 minutes after a failed one; three failed checks in a row lock.
    /// </summary>
    public static UpdateCheckSchedule CreateDefault() => new(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(5), 3);

    public TimeSpan NextDelay => _failuresInARow == 0 ? interval : retryInterval;

    /// <summary>
    /// True when this failure reaches the lock threshold; the count then starts again, so a
    /// verification that follows the lock begins a fresh run of checks.
    /// </summary>
    public bool RegisterFailure()
    {
        if (++_failuresInARow < failuresBeforeLock)
            return false;

        _failuresInARow = 0;
        return true;
    }

    public void RegisterSuccess() => _failuresInARow = 0;
}
