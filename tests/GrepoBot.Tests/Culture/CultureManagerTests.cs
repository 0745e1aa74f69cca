/*
 * Drives CultureManager against a FakeGameData game, with a real ConfigurationManager and
 * VillageUpgradeManager built in the constructor so every test shares one wiring. Configure writes
 * the celebration switches and reserves into the shared configuration. AddTown puts towns on one
 * island in the fake player's town list before a test starts the manager or asks it for a plan.
 * The first test checks that a started manager sends the planned celebrations to the game and
 * counts them. The second checks that triumph planning holds back while the village upgrade
 * manager runs on the towns' island.
 */
using DynamicData;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Engine;
using Xunit;

namespace GrepoBot.Tests.Culture;

/// <summary>
/// CultureManager with its real planner, configuration and village upgrade manager; only the game
/// is replaced. The configuration file is shared, hence the AppData collection.
/// </summary>
[Collection("AppData")]
public class CultureManagerTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    private readonly ConfigurationManager _config;
    private readonly VillageUpgradeManager _villageUpgrade;
    private readonly CultureManager _manager;
    private readonly Island _island;

    public CultureManagerTests()
    {
        // AutomationLock.Instance is one object for the whole process, so each test unlocks it
        // here instead of relying on whatever state an earlier test left.
        AutomationLock.Instance.Unlock();
        _config = new ConfigurationManager(_logger);
        _villageUpgrade = new VillageUpgradeManager(_logger, _game, _config);
        _manager = new CultureManager(_logger, _game, _config, _villageUpgrade, _game.Player);
        // Island ID 1; the towns from AddTown and the village in the second test all point at this
        // same instance, which is what ties that village upgrade to these towns.
        _island = new Island(_game.Player, 1, 0, 0, 0, 0, false, Resource.Wood, Resource.Stone, "");
    }

    public void Dispose()
    {
        // The managers are stopped before the island and logger are disposed, so that a loop still
        // running does not work on disposed objects.
        _manager.Stop();
        _villageUpgrade.Stop();
        _island.Dispose();
        _logger.Dispose();
    }

    /// <summary>
    /// Every switch and reserve is written on each call, so an argument left out is reset to false
    /// or 0 rather than keeping an earlier value; OrpheusFocus is always None, so no town needs an
    /// Orpheus hero.
    /// </summary>
    private void Configure(bool party = false, bool theater = false, bool triumph = false, bool games = false, int battlePointsReserve = 0, int goldReserve = 0)
    {
        CultureConfiguration culture = _config.Config.Culture;
        (culture.PartyEnabled, culture.TheaterEnabled, culture.TriumphEnabled, culture.GamesEnabled) = (party, theater, triumph, games);
        (culture.BattlePointsReserve, culture.GoldReserve, culture.OrpheusFocus) = (battlePointsReserve, goldReserve, OrpheusFocus.None);
    }

    private Town AddTown(int id, int resources = 0, int academy = 30, int theater = 0)
    {
        var town = new Town { ID = id, Name = "Town " + id, Island = _island };
        // The same amount goes to wood, stone and iron, so one number decides which celebrations a
        // town can pay for.
        foreach (Resource resource in new[] { Resource.Wood, Resource.Stone, Resource.Iron })
            town.Resources[resource] = resources;
        town.Buildings[BuildingType.Academy].Level = academy;
        town.Buildings[BuildingType.Theater].Level = theater;
        _game.Player.Towns.AddOrUpdate(town);
        return town;
    }

    /// <summary>
    /// SpinUntil gives up after 10 seconds and returns false, which fails the test instead of
    /// hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

    /// <summary>
    /// Reduces a plan to (town ID, type) pairs so a test can compare plain tuples.
    /// </summary>
    private static IEnumerable<(int, CelebrationType)> Planned(CulturePlan plan) => plan.PlannedSlots.Select(s => (s.Town.ID, s.Type));

    [Fact]
    public void Start_starts_the_planned_celebrations_at_once_where_the_overview_lists_exactly_those_towns()
    {
        // Both towns can hold a festival; only town 1 has a theater although the game lists both.
        Configure(party: true, theater: true);
        // 40,000 of each resource pays for a party and then a theater; only town 1 gets a theater
        // building.
        AddTown(1, resources: 40_000, theater: 1);
        AddTown(2, resources: 40_000);
        // With the Administrator adviser active for another day, the expected calls below hold one
        // party call for all towns instead of one per town.
        _game.Player.SetAdviserExpiration(PlayerAdviser.Administrator, DateTime.Now.AddDays(1));
        IReadOnlySet<CelebrationType> both = new HashSet<CelebrationType> { CelebrationType.Party, CelebrationType.Theater };
        // The overview lists both celebration types as startable in both towns, even in town 2
        // with no theater.
        _game.Culture = new CultureOverview { StartableCelebrations = new Dictionary<int, IReadOnlySet<CelebrationType>> { [1] = both, [2] = both } };

        _manager.Start();
        // A set NextIterationAt marks the end of the first iteration, so the game calls checked
        // below are complete.
        WaitFor(() => _manager.NextIterationAt is not null);

        Assert.Equal(new[] { "Party in all towns", "Theater in 1" }, _game.CultureCalls);
        // Three started: the single all-towns call gives two parties, and town 1 adds the theater.
        Assert.Equal(3, _manager.StartedCelebrations);
        Assert.True(_manager.UsesCultureOverview);
    }

    [Fact]
    public async Task Triumphs_wait_while_village_upgrades_run()
    {
        // 800 battle points less a 200 reserve and 150 gold less a 60 reserve form the budgets.
        Configure(triumph: true, games: true, battlePointsReserve: 200, goldReserve: 60);
        AddTown(1);
        AddTown(2);
        (_game.BattlePoints, _game.Gold) = (800, 150);

        // A village of the towns' island is upgrading, so the upgrade manager keeps running and waits.
        _config.Config.Farming.VillageUpgradeTargetLevel = 2;
        // The village is at stage 1 against a target of 2, with its expansion ending an hour from
        // now, so the upgrade manager has work left and waits.
        _game.Player.Villages.AddOrUpdate(new Village { ID = 7, Island = _island, Owned = true, ExpansionStage = 1, ExpansionAt = DateTime.Now.AddHours(1) });
        _villageUpgrade.Start();
        WaitFor(() => _villageUpgrade.NextIterationAt is not null);

        Assert.True(_villageUpgrade.IsRunning);
        // 150 - 60 leaves 90 gold, enough for one game of 50, so only town 1 gets games; no
        // triumph is planned although 600 battle points would pay for two.
        Assert.Equal(new[] { (1, CelebrationType.Games) }, Planned(await _manager.RefreshAsync()));
    }
}
