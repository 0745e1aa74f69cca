/*
 * Runs the loop that every manager inherits through two real managers, AutoCompleteManager and
 * VillageUpgradeManager, against FakeGameData. The tests cover the normal start and stop, a start
 * held back by AutomationLock, an iteration that asks to stop, a failing iteration and the
 * category on log entries. Each test gets a new logger, fake game and notification list, and
 * checks notifications in the order they were published. AutomationLock is a process-wide
 * singleton, so the constructor unlocks it before every test. The "AppData" collection keeps xUnit
 * from running these tests in parallel with the other classes in that collection.
 */
using System.Collections.Concurrent;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using Xunit;

namespace GrepoBot.Tests.Engine;

/// <summary>
/// The loop of ManagerBase driven through real managers; only the game is replaced.
/// </summary>
[Collection("AppData")]
public class ManagerBaseTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    private readonly List<BotNotification> _notifications = [];

    /// <summary>
    /// AutomationLock.Instance is shared by every test, so it is unlocked here to give each test
    /// the same starting state whatever ran before.
    /// </summary>
    public ManagerBaseTests() => AutomationLock.Instance.Unlock();

    public void Dispose() => _logger.Dispose();

    private AutoCompleteManager CreateAutoComplete()
    {
        var manager = new AutoCompleteManager(_logger, _game, new ConfigurationManager(_logger), _game.Player);
        // Notifications are appended in the order they are published, so the assertions can read
        // them by index and from the end with ^1.
        manager.Notifications.Subscribe(_notifications.Add);
        return manager;
    }

    /// <summary>
    /// SpinUntil polls for at most 10 seconds and returns false on timeout, so a condition that
    /// never holds fails the test instead of hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

    [Fact]
    public void Start_runs_an_iteration_and_waits_until_Stop()
    {
        AutoCompleteManager manager = CreateAutoComplete();

        manager.Start();
        // The test takes a non-null NextIterationAt to mean that the first iteration has finished
        // and the next one is scheduled.
        WaitFor(() => manager.NextIterationAt is not null);

        Assert.True(manager.IsRunning);
        Assert.Equal(1, _game.OrderRefreshes);
        // The next iteration is expected 50 to 61 seconds after the moment of this check.
        Assert.InRange(manager.NextIterationAt!.Value, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(61));
        // The expected sequence is one State notification for the start, one Progress at -1 with
        // the action "Checking", and one Progress at 100.
        Assert.Equal(
            new[] { BotNotificationType.State, BotNotificationType.Progress, BotNotificationType.Progress },
            _notifications.Select(n => n.Type));
        Assert.True(_notifications[0].IsRunning);
        Assert.Equal((-1, "Checking"), (_notifications[1].Progress, _notifications[1].Report.Action));
        Assert.Equal(100, _notifications[2].Progress);

        // Toggle on a running manager stops it, and the assertions that follow run without
        // waiting, so the stop must take effect before Toggle returns.
        manager.Toggle();

        Assert.False(manager.IsRunning);
        Assert.Null(manager.NextIterationAt);
        Assert.Equal((BotNotificationType.State, false), (_notifications[^1].Type, _notifications[^1].IsRunning));
        // The count is still 1, so stopping did not start another iteration.
        Assert.Equal(1, _game.OrderRefreshes);
    }

    [Fact]
    public void A_start_while_automation_is_locked_waits_for_the_unlock()
    {
        AutoCompleteManager manager = CreateAutoComplete();
        // The lock is taken before Start, so the start must be deferred: no run and no
        // notification yet.
        AutomationLock.Instance.Lock();

        manager.Start();

        Assert.False(manager.IsRunning);
        Assert.Empty(_notifications);

        // Unlock returns the deferred starts, and nothing calls them for the test, so the manager
        // begins only when the test invokes each one here.
        foreach (Action start in AutomationLock.Instance.Unlock())
            start();
        // One order refresh proves that the deferred start really ran an iteration.
        WaitFor(() => _game.OrderRefreshes == 1);

        Assert.True(manager.IsRunning);
        manager.Stop();
    }

    [Fact]
    public void An_iteration_asking_to_stop_ends_the_loop_after_its_report()
    {
        // With the fake's default state, this manager's first iteration asks to stop, so the loop
        // has to end without any call to Stop.
        var manager = new VillageUpgradeManager(_logger, _game, new ConfigurationManager(_logger));
        manager.Notifications.Subscribe(_notifications.Add);

        manager.Start();
        WaitFor(() => !manager.IsRunning);

        BotNotification success = Assert.Single(_notifications, n => n.Type == BotNotificationType.Success);
        Assert.True(success.Report.ShowToast);
        Assert.Equal((BotNotificationType.State, false), (_notifications[^1].Type, _notifications[^1].IsRunning));
        // The final State notification repeats the message of the Success report.
        Assert.Equal(success.Message, _notifications[^1].Message);
    }

    [Fact]
    public void An_iteration_error_is_reported_and_stops_the_manager()
    {
        AutoCompleteManager manager = CreateAutoComplete();
        // Failure makes UpdateBuildingOrdersAsync return a faulted task, so the first iteration
        // throws.
        _game.Failure = new InvalidOperationException("The game page is gone.");

        manager.Start();
        WaitFor(() => !manager.IsRunning);

        BotNotification error = Assert.Single(_notifications, n => n.Type == BotNotificationType.Error);
        // The exception's message reaches the Error notification unchanged.
        Assert.Equal("The game page is gone.", error.Message);
        Assert.True(error.Report.ShowToast);
        Assert.Equal((BotNotificationType.State, false), (_notifications[^1].Type, _notifications[^1].IsRunning));
    }

    [Fact]
    public void Log_entries_carry_the_category_of_the_part_that_wrote_them()
    {
        // A concurrent queue is used because entries may be written while the test is reading
        // them.
        var entries = new ConcurrentQueue<LogEntry>();
        using IDisposable subscription = _logger.Entries.Subscribe(entries.Enqueue);

        AutoCompleteManager manager = CreateAutoComplete();
        manager.Start();
        manager.Stop();

        // Entries from configuration loading carry "Settings", while the manager's start message
        // carries "Building".
        Assert.Equal("Settings", entries.First(entry => entry.Message == "Loading User's Configuration...").Category);
        Assert.Equal("Building", entries.First(entry => entry.Message == "AutoCompleteManager started.").Category);
    }
}
