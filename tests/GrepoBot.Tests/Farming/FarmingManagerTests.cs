/*
 * Runs FarmingManager iterations against FakeGameData and a real SQLite history, one file per test
 * instance under TestEnvironment.Root. The constructor builds three islands, three towns and five
 * villages, and configures farming to use option 2, skip full towns and use short waits.
 * CreateAsync initialises the database and resolves the current user before it builds the manager.
 * RunOnce starts the manager, waits until either the next run is scheduled or the manager stops
 * itself, and returns how far ahead the next run lies. The tests then check the calls recorded in
 * FarmingCalls, the manager's counters, the hide, notifications and the aggregated history.
 */
using DynamicData;
using GrepoBot.Dal;
using GrepoBot.Dal.Models;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using GrepoBot.Tests.Engine;
using Xunit;

namespace GrepoBot.Tests.Farming;

/// <summary>
/// FarmingManager's iterations with only the game replaced; the history goes to a real database.
/// Athens (full) and Sparta share island 1, Delphi is alone on island 2, island 3 has no town.
/// </summary>
[Collection("AppData")]
public class FarmingManagerTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    /// <summary>
    /// A new file name for each instance keeps history rows from leaking between tests.
    /// </summary>
    private readonly AppDbContext _db = TestEnvironment.CreateDbContext(Path.Combine(TestEnvironment.Root, $"farming-{Guid.NewGuid():N}.db"));
    private readonly ConfigurationManager _config;
    private readonly List<BotNotification> _notifications = [];
    private readonly Town _athens, _sparta, _delphi;

    public FarmingManagerTests()
    {
        AutomationLock.Instance.Unlock();
        _config = new ConfigurationManager(_logger);
        FarmingConfiguration farming = _config.Config.Farming;
        // Option 2 shows up as "option 2" in every expected call string.
        farming.FarmingOption = 2;
        farming.FarmingWithCaptain = true;
        // With SkipFarmAllFull on, a full town is passed over, which is why the tests expect
        // claims for Sparta rather than Athens.
        farming.SkipFarmAllFull = true;
        // Off by default; only the captain test turns it on, to check the hide.
        farming.StoreSilverInHide = false;
        // Expected waits are checked against a range of 9 to 20 seconds around this 10 to 20
        // second iteration wait.
        farming.IterationWaitDuration = new TimeSpanRange(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20));
        // A zero wait between villages keeps the per-village claims from slowing the iteration.
        farming.VillagesWaitDuration = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);

        Player player = _game.Player;
        player.SetPlayerCredentials("anna", "secret", new World("en", 1));
        Island[] islands = [.. Enumerable.Range(1, 3).Select(id => new Island(player, id, id, id, 1, 1, false, Resource.Iron, Resource.Wood, string.Empty))];
        _athens = new Town { ID = 11, Name = "Athens", Island = islands[0], FarmingOrder = 1, Storage = 1000 };
        // The tests expect Athens to count as full, although its third resource is 995 of a
        // storage of 1000.
        _athens.UpdateResources(1000, 1000, 995);
        _sparta = new Town { ID = 12, Name = "Sparta", Island = islands[0], FarmingOrder = 2, Storage = 1000 };
        _delphi = new Town { ID = 13, Name = "Delphi", Island = islands[1], Storage = 1000 };
        player.Towns.AddOrUpdate([_sparta, _athens, _delphi]);
        DateTime past = DateTime.Now.AddMinutes(-1);
        // Villages 1 and 3 are owned and ready on island 1, and village 2 there is owned but not
        // ready for five minutes. Village 4 on Delphi's island is not owned. Village 5 is owned
        // but lies on island 3, which has no town.
        player.Villages.AddOrUpdate([
            new Village { ID = 1, Island = islands[0], Owned = true, LootAvailableAt = past },
            new Village { ID = 2, Island = islands[0], Owned = true, LootAvailableAt = DateTime.Now.AddMinutes(5) },
            new Village { ID = 3, Island = islands[0], Owned = true, LootAvailableAt = past },
            new Village { ID = 4, Island = islands[1], LootAvailableAt = past },
            new Village { ID = 5, Island = islands[2], Owned = true, LootAvailableAt = past }]);
    }

    public void Dispose()
    {
        _db.Dispose();
        _logger.Dispose();
    }

    private async Task<FarmingManager> CreateAsync()
    {
        var database = new DatabaseManager(_logger, _db, _game.Player);
        await database.InitializeAsync();
        // The current user has to be resolved first: the captain test adds history rows with
        // Player.UserID only after CreateAsync.
        await database.GetCurrentUser();
        var manager = new FarmingManager(_logger, _game, _config, database);
        manager.Notifications.Subscribe(_notifications.Add);
        return manager;
    }

    /// <summary>
    /// Runs one iteration and stops; the next run time stays readable through the returned wait.
    /// </summary>
    private static TimeSpan RunOnce(FarmingManager manager)
    {
        DateTime start = DateTime.Now;
        manager.Start();
        // A manager that stops itself never sets NextRunAt, so the wait also ends on !IsRunning,
        // as in the error test.
        Assert.True(SpinWait.SpinUntil(() => manager.NextRunAt is not null || !manager.IsRunning, TimeSpan.FromSeconds(10)));
        // When no run is scheduled, the returned wait is zero.
        TimeSpan wait = (manager.NextRunAt ?? start) - start;
        manager.Stop();
        return wait;
    }

    [Fact]
    public async Task The_captain_claims_once_for_the_first_town_per_island_that_is_not_full_and_the_day_is_recorded()
    {
        // An active Captain adviser makes the manager claim across towns with one loads request
        // instead of village by village.
        _game.Player.SetAdviserExpiration(PlayerAdviser.Captain, DateTime.Now.AddDays(1));
        _game.Loot[11] = 50;
        _game.Loot[12] = 100;
        _game.NextLootAt = DateTime.Now.AddMinutes(10);
        _config.Config.Farming.StoreSilverInHide = true;
        // Sparta's hide starts with 2950 stored, and the assertions below expect it to take 50
        // more.
        _game.Hides[12] = new HideState(12, 3, 2950, 3000, 500);
        FarmingManager manager = await CreateAsync();
        // Yesterday's 1000 belongs to the current user. Today's 7 belongs to another user and must
        // not count.
        _db.FarmingHistory.AddRange(
            new FarmingHistoryRecord { UserID = _game.Player.UserID, Date = DateTime.Today.AddDays(-1), FarmedResources = 1000 },
            new FarmingHistoryRecord { UserID = Guid.NewGuid(), Date = DateTime.Today, FarmedResources = 7 });
        await _db.SaveChangesAsync();
        var changed = new List<string?>();
        manager.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        TimeSpan wait = RunOnce(manager);

        // Athens is full, so Sparta claims for island 1; Delphi's island has no owned village.
        Assert.Equal(["overview", "loads 12 option 2", "claim 12 option 2", "refresh map"], _game.FarmingCalls);
        // Sparta's loot of 100 per resource over three resources gives 300 today. The total of
        // 1300 adds yesterday's 1000, and the other user's 7 is left out.
        Assert.Equal((300, 1300, 1), (manager.FarmedToday, manager.TotalFarmed, manager.SuccessfulRuns));
        // The hide takes 50 more, so 50 of the 100 farmed silver go there.
        Assert.Equal((2950 + 50, 50), (_game.Hides[12].Stored, _sparta.EspionageStorage));
        // The next loot is 600 seconds away, and the 9 to 20 seconds of the iteration wait come on
        // top.
        Assert.InRange(wait, TimeSpan.FromSeconds(600 + 9), TimeSpan.FromSeconds(600 + 20));
        // Superset checks that every property raised lies within this set.
        Assert.Superset(new HashSet<string?> { "FarmedToday", "TotalFarmed", "SuccessfulRuns", "IsFarming", "NextRunAt" }, changed.ToHashSet());
        (List<string> days, List<long> farmed) = await new DatabaseManager(_logger, _db, _game.Player).GetFarmingHistoryAggregatedAsync();
        // Days come back formatted as dd.MM.yyyy, oldest first.
        Assert.Equal([DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy"), DateTime.Today.ToString("dd.MM.yyyy")], days);
        // Today's value is 300 alone, so the other user's 7 was not added.
        Assert.Equal([1000L, 300L], farmed);
    }

    [Fact]
    public async Task Without_an_active_captain_each_ready_owned_village_is_claimed_on_its_own()
    {
        _game.Loot[12] = 100;

        TimeSpan wait = RunOnce(await CreateAsync());

        // Only villages 1 and 3 are claimed, both for Sparta. Village 2 is not ready, 4 is not
        // owned, and 5 lies on an island without a town.
        Assert.Equal(["claim village 1 for 12 option 2", "claim village 3 for 12 option 2", "refresh map"], _game.FarmingCalls);
        Assert.InRange(wait, TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(20));
        // The history holds a single day with 300.
        Assert.Equal(300, (await new DatabaseManager(_logger, _db, _game.Player).GetFarmingHistoryAggregatedAsync()).Item2.Single());
    }

    [Fact]
    public async Task With_nothing_ready_the_run_waits_for_the_loot_and_with_every_town_full_only_the_iteration_wait()
    {
        _config.Config.Farming.FarmingWithCaptain = false;
        // No claim is expected in this test. The first run should wait the five minutes plus the
        // iteration wait.
        _game.NextLootAt = DateTime.Now.AddMinutes(5);
        FarmingManager manager = await CreateAsync();

        Assert.InRange(RunOnce(manager), TimeSpan.FromSeconds(300 + 9), TimeSpan.FromSeconds(300 + 20));

        // Sparta is now full as well, so every town on island 1 is skipped and only the iteration
        // wait remains.
        _sparta.UpdateResources(1000, 1000, 1000);
        Assert.InRange(RunOnce(manager), TimeSpan.FromSeconds(9), TimeSpan.FromSeconds(20));
        Assert.Empty(_game.FarmingCalls);
        Assert.Equal((0, 0), (manager.FarmedToday, manager.SuccessfulRuns));
    }

    [Fact]
    public async Task Without_owned_villages_beside_a_town_farming_stops_with_an_error()
    {
        // Only village 5 stays owned, and its island has no town, so no town has an owned village
        // beside it.
        foreach (Village village in _game.Player.Villages.Items.Where(v => v.Island.ID != 3))
            village.Owned = false;
        FarmingManager manager = await CreateAsync();

        // RunOnce returns here because the manager stopped itself.
        RunOnce(manager);

        Assert.False(manager.IsRunning);
        Assert.Single(_notifications, n => n.Type == BotNotificationType.Error);
    }
}
