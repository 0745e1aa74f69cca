/*
 * Checks the console view model by writing lines through a test logger that is handed to it, then
 * polling its counts until they reach the expected values instead of asserting at once. One test
 * walks the level filter through four choices, one narrows the list by search text and then by
 * category, and one floods it to show that operational and diagnostic entries are trimmed
 * separately. WaitUntil is the shared helper that polls.
 */
using System.Reactive.Concurrency;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.ConsolePage;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Tests.Engine;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Client;

/// <summary>
/// Classes in the same xUnit collection run one after another, never in parallel with each other.
/// </summary>
[Collection("AppData")]
public class ConsoleViewModelTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly ConsoleViewModel _console;

    public ConsoleViewModelTests()
    {
        // The configuration has a logger of its own, so its lines stay out of this console.
        var configuration = new ConfigurationManager(TestEnvironment.CreateLogger());
        // Scheduler.Immediate runs scheduled work on the calling thread, so a plain [Fact] needs
        // no UI dispatcher.
        _console = new ConsoleViewModel(_logger, _logger, new NotificationService(new SukiToastManager()), configuration, Scheduler.Immediate);
    }

    public void Dispose()
    {
        // The console is disposed before the logger it was given.
        _console.Dispose();
        _logger.Dispose();
    }

    [Fact]
    public void The_level_filter_shows_the_chosen_severity_and_above()
    {
        _logger.Debug("debug");
        _logger.Info("info");
        _logger.Success("success");
        _logger.Warn("warning");
        _logger.Error("error");
        // One line per severity, so every filter step below has a known count out of five.
        WaitUntil(() => _console.TotalCount == 5);

        // Traced counts: InfoAndAbove hides only Debug (4), All hides nothing (5),
        // WarningsAndErrors keeps Warn and Error (2), ErrorsOnly keeps Error (1); Success counts
        // among Info and above.
        foreach (var (filter, visible) in new[] { (ConsoleLevelFilter.InfoAndAbove, 4), (ConsoleLevelFilter.All, 5), (ConsoleLevelFilter.WarningsAndErrors, 2), (ConsoleLevelFilter.ErrorsOnly, 1) })
        {
            _console.SelectedLevelFilter = _console.LevelFilterOptions.Single(option => option.Filter == filter);
            WaitUntil(() => _console.VisibleCount == visible);
        }
        // ErrorsOnly is the last filter in the loop, so the counter reads 1 visible of 5 total.
        Assert.Equal(string.Format(GrepoBot.Lang.Resources.Console_Lbl_Counter, 1, 5), _console.CounterText);
    }

    [Fact]
    public void Search_matches_message_or_caller_ignoring_case_and_the_category_filter_narrows_further()
    {
        _logger.Info("Farm run finished");
        // This line matches the search through its source "FarmLoop", not through its message.
        _logger.Info("Town saved", source: "FarmLoop");
        _logger.Info("Nothing else");
        WaitUntil(() => _console.VisibleCount == 3);

        // The padding and upper case still give two matches, so the search is trimmed and ignores
        // case.
        _console.SearchText = "  FARM ";
        WaitUntil(() => _console.VisibleCount == 2);

        // Neither remaining match belongs to the "Farming" category, so the list is expected to
        // end up empty.
        _console.SelectedCategory = _console.CategoryOptions.Single(option => option.Category == "Farming");
        WaitUntil(() => _console.IsEmpty);
    }

    [Fact]
    public void Trimming_keeps_the_newest_500_operational_and_500_diagnostic_entries_apart()
    {
        // Debug lines are hidden by the default filter, so All is chosen to let both groups show.
        _console.SelectedLevelFilter = _console.LevelFilterOptions.Single(option => option.Filter == ConsoleLevelFilter.All);
        for (var i = 0; i < 510; i++)
            _logger.Info($"info {i}");
        for (var i = 0; i < 600; i++)
            _logger.Debug($"debug {i}");

        // 510 info plus 600 debug lines make 1110; keeping the newest 500 of each leaves 1000,
        // with "debug 599" last.
        WaitUntil(() => _console.DisplayedEntries.Count == 1000 && _console.DisplayedEntries[^1].Message == "debug 599");

        var entries = _console.DisplayedEntries.ToList();
        Assert.Equal(1000, _console.TotalCount);
        // Info 0 to 9 and debug 0 to 99 are dropped, the oldest overflow of each group.
        Assert.Equal("info 10", entries.First(entry => entry.Severity == LogSeverity.Information).Message);
        Assert.Equal("debug 100", entries.First(entry => entry.Severity == LogSeverity.Debug).Message);
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms against a ten-second deadline and throws TimeoutException when the
        // deadline passes.
        var deadline = DateTime.Now.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.Now > deadline)
                throw new TimeoutException("The console did not reach the expected state in time.");
            Thread.Sleep(20);
        }
    }
}
