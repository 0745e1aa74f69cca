/*
 * Checks the update checker's two helpers: a retry policy that runs an action and reports each
 * delay between failures, and a schedule that counts failed checks in a row.
 */
using GrepoBot.Client.Updates;
using Xunit;

namespace GrepoBot.Tests.Client;

public class UpdateCheckTests
{
    [Fact]
    public async Task The_retry_policy_waits_longer_after_each_failure_and_rethrows_the_last_error()
    {
        // Three attempts with a base delay of 1 ms.
        var policy = new UpdateCheckRetryPolicy(3, TimeSpan.FromMilliseconds(1));
        var retries = new List<(int Attempt, TimeSpan Delay)>();

        var error = await Assert.ThrowsAsync<IOException>(() =>
            policy.ExecuteAsync<int>(attempt => throw new IOException($"attempt {attempt}"), (attempt, _, delay) => retries.Add((attempt, delay))));

        Assert.Equal("attempt 3", error.Message);
        // Three failures give two retries, with the delay doubling from 1 ms to 2 ms; the third
        // error is rethrown unchanged.
        Assert.Equal([(1, TimeSpan.FromMilliseconds(1)), (2, TimeSpan.FromMilliseconds(2))], retries);
        // Attempts are numbered from 1: attempt 1 throws, and attempt 2 returns 2.
        Assert.Equal(2, await policy.ExecuteAsync(attempt => attempt < 2 ? throw new IOException() : Task.FromResult(attempt), (_, _, _) => { }));
    }

    [Fact]
    public void Failed_checks_in_a_row_shorten_the_wait_and_lock_at_the_threshold()
    {
        // A 30-minute normal wait, a 5-minute wait after a failure, and a threshold of three
        // failures in a row.
        var schedule = new UpdateCheckSchedule(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(5), 3);

        // One failure is below the threshold, so it returns false and shortens the wait.
        Assert.False(schedule.RegisterFailure());
        Assert.Equal(TimeSpan.FromMinutes(5), schedule.NextDelay);
        // A success resets both the count and the wait.
        schedule.RegisterSuccess();
        Assert.Equal(TimeSpan.FromMinutes(30), schedule.NextDelay);

        // Only the third failure in a row returns true, and the wait then returns to the normal 30
        // minutes.
        Assert.Equal([false, false, true], new[] { schedule.RegisterFailure(), schedule.RegisterFailure(), schedule.RegisterFailure() });
        Assert.Equal(TimeSpan.FromMinutes(30), schedule.NextDelay);
    }
}
