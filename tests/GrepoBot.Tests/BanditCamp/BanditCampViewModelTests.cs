using Avalonia.Headless.XUnit;
using DynamicData;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.BanditCampPage;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Schedulers;
using GrepoBot.Models.Utilities;
using GrepoBot.Tests.Client;
using GrepoBot.Tests.Engine;
using LiveChartsCore.SkiaSharpView;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.BanditCamp;

/// <summary>
/// Sharing the AppData collection makes xUnit run this test one after another with the other tests
/// in that collection, never in parallel.
/// </summary>
[Collection("AppData")]
public class BanditCampViewModelTests
{
    /// <summary>
    /// The camp has two stages left; with a refusal the first attack stops the manager with the error.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(null, "2", "3 / 100", 2, "The bandit camp is cleared.")]
    [InlineData("Not enough units in this town", "0", "1 / 100", 0, "Not enough units in this town")]
    public async Task Starting_fights_the_stages_and_the_page_shows_the_counters_the_chart_and_the_stop(
        string? refusal, string stagesToday, string stage, int chartValue, string toast)
    {
        AutomationLock.Instance.Unlock();
        using var logger = TestEnvironment.CreateLogger();
        var game = new FakeGameData { LastBanditStage = 2, BanditCampRefusal = refusal };
        var town = new Town { ID = 1, Name = "Athens" };
        town.Units[UnitType.Sword] = 30;
        game.Player.Towns.AddOrUpdate(town);
        var configuration = new ConfigurationManager(logger);
        configuration.Config.BanditCamp.AttackStrategy = BanditCampAttackStrategy.FewestUnits;
        // Equal bounds make the random delay a fixed one second between attacks.
        configuration.Config.BanditCamp.RandomDelay = new TimeSpanRange(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // A new GUID in the file name gives each run a database of its own.
        using var context = TestEnvironment.CreateDbContext(Path.Combine(TestEnvironment.Root, "bandit-page-" + Guid.NewGuid().ToString("N") + ".grepobot"));
        var player = new Player();
        player.SetPlayerCredentials("anna", "secret", new World("en", 1));
        var database = new DatabaseManager(logger, context, player);
        await database.InitializeAsync();
        await database.GetCurrentUser();
        var manager = new BanditCampManager(logger, game, configuration, database);
        var toasts = new SukiToastManager();
        var page = new BanditCampViewModel(logger, new NotificationService(toasts), configuration, database, manager, AvaloniaDispatcherScheduler.Instance);

        // Execute returns a cold observable, so nothing runs until it is subscribed.
        page.ToggleManagerCommand.Execute("Toggle").Subscribe(_ => { });
        // The manager stops and toasts first; the page catches up afterwards on the dispatcher,
        // hence the second wait.
        HeadlessApp.PumpUntil(() => !manager.IsRunning && toasts.Toasts.Any(t => (t.Content as string)?.Contains(toast) == true));
        HeadlessApp.PumpUntil(() => !page.IsRunning && ((ColumnSeries<int>)page.Series[0]).Values!.Last() == chartValue);

        // Without a refusal both remaining stages are fought: 2 today, stage "3 / 100". With a
        // refusal none are, and the stage stays at "1 / 100".
        Assert.Equal((stagesToday, stage), (page.SuccessfulStagesToday, page.CurrentStage));
        Assert.Equal((Resources.Bandit_Status_Stopped, Resources.Bandit_Status_StartPrompt), (page.StatusText, page.ProgressMessage));
    }
}
