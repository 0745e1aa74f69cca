/*
 * Runs BuildingManager one iteration at a time against FakeGameData. The constructor sets defaults
 * that each test may change: no building delay, the strict domino strategy, templates on and
 * tear-down off. AddTown builds towns whose buildings all stand at level 5 at the same cost, so
 * only what a test changes decides which orders go out. RunIteration starts the manager, waits for
 * its first iteration and stops it. Sent reads back, in sending order, the orders the fake game
 * got for one town. The last test calls AutoCompleteManager's static helpers directly with a fixed
 * clock.
 */
using DynamicData;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using Xunit;

namespace GrepoBot.Tests.Engine;

/// <summary>
/// One iteration of the auto-builder at a time, with only the game replaced.
/// </summary>
[Collection("AppData")]
public class BuildingManagerTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    private readonly ConfigurationManager _configuration;
    private readonly BuildingManager _manager;

    public BuildingManagerTests()
    {
        AutomationLock.Instance.Unlock();
        _configuration = new ConfigurationManager(_logger);
        // Both ends of the range are zero, so no delay is added between building steps and an
        // iteration finishes well within the 10-second wait.
        _configuration.Config.Building.BuildingProcessDelay = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);
        _configuration.Config.Building.Strategy = BuildingStrategy.StrictDominoPriority;
        _configuration.Config.Building.TearDownAboveTemplate = false;
        _configuration.Config.Building.UseBuildingTemplates = true;
        _manager = new BuildingManager(_logger, _game, null!, _configuration, _game.Player);
    }

    public void Dispose() => _logger.Dispose();

    /// <summary>
    /// Every building at level 5, upgradable for 1000 wood and 10 population in 10 minutes.
    /// </summary>
    private Town AddTown(int id, int wood = 10_000, int population = 100, Dictionary<BuildingType, int>? template = null)
    {
        var town = new Town { ID = id, Name = "Town " + id, AvailablePopulation = population };
        town.UpdateResources(wood, 10_000, 10_000);
        foreach (Building building in town.Buildings.Values)
        {
            building.Level = 5;
            // Upgrade and tear-down are both allowed everywhere, so any block comes from
            // resources, population, the queue or a test's override.
            building.CanUpgrade = building.CanTearDown = true;
            building.ResourcesNeeded = new() { [Resource.Wood] = 1000 };
            building.PopulationForNextLevel = 10;
            building.BuildingTime = TimeSpan.FromMinutes(10);
            building.TearDownTime = TimeSpan.FromMinutes(5);
        }
        if (template is not null)
            town.BuildingTemplate = new BuildingTemplate { BuildingLevels = template };
        _game.Player.Towns.AddOrUpdate(town);
        return town;
    }

    private void RunIteration()
    {
        // Clearing the fake game's record first makes Sent report only this iteration's orders.
        _game.Upgrades.Clear();
        _manager.Start();
        // NextIterationAt is set once the iteration has ended; Stop right after keeps the run to
        // this one iteration.
        Assert.True(SpinWait.SpinUntil(() => _manager.NextIterationAt is not null, TimeSpan.FromSeconds(10)));
        _manager.Stop();
    }

    private static BuildingOrder Order(BuildingType building) => new() { Building = building, UpgradeType = UpgradeType.Upgrade };

    private (BuildingType, UpgradeType)[] Sent(Town town) =>
        _game.Upgrades.Where(upgrade => upgrade.Town == town).Select(upgrade => (upgrade.Building, upgrade.UpgradeType)).ToArray();

    [Fact]
    public void The_bot_queue_head_holds_its_town_until_it_can_run_then_orders_go_in_turn_up_to_the_queue_limit()
    {
        Town town = AddTown(1, template: new() { [BuildingType.Lumber] = 10 });
        // Wall heads the bot queue but cannot be upgraded, so the first iteration must send
        // nothing, not even Main or Farm behind it.
        town.Buildings[BuildingType.Wall].CanUpgrade = false;
        foreach (BuildingType building in new[] { BuildingType.Wall, BuildingType.Main, BuildingType.Farm })
            town.BuildingQueue.Enqueue(Order(building));

        RunIteration();

        Assert.Empty(_game.Upgrades);
        // All three bot orders stay queued: the blocked head holds its whole town.
        Assert.Equal(3, town.BuildingQueue.BotBuildingOrders.Count);

        town.Buildings[BuildingType.Wall].CanUpgrade = true;
        RunIteration();

        // Once Wall can upgrade, Wall and then Main go out in queue order, and Farm stays behind
        // at the queue limit.
        Assert.Equal(new[] { (BuildingType.Wall, UpgradeType.Upgrade), (BuildingType.Main, UpgradeType.Upgrade) }, Sent(town));
        Assert.Equal(BuildingType.Farm, Assert.Single(town.BuildingQueue.BotBuildingOrders.Items).Building);
        var inGame = town.BuildingQueue.InGameBuildingOrders.Items.ToList();
        // The second in-game order finishes one BuildingTime (10 minutes) after the first, as it
        // is queued behind it.
        Assert.Equal(TimeSpan.FromMinutes(10), inGame[1].FinishedBy - inGame[0].FinishedBy);
        Assert.Equal(2, _manager.BuildingsPlacedThisSession);
    }

    [Fact]
    public void Template_candidates_go_in_order_and_the_strict_strategy_stops_at_the_first_one_blocked_here()
    {
        // Each target is one level above the current 5, so every listed building is a candidate in
        // template order.
        var template = new Dictionary<BuildingType, int> { [BuildingType.Main] = 6, [BuildingType.Farm] = 6, [BuildingType.Wall] = 6 };
        Town blocked = AddTown(1, template: template);
        // Main now needs 20,000 wood against the 10,000 held, so the strict strategy stops at it
        // and sends nothing.
        blocked.Buildings[BuildingType.Main].ResourcesNeeded = new() { [Resource.Wood] = 20_000 };

        RunIteration();
        Assert.Empty(_game.Upgrades);

        _configuration.Config.Building.Strategy = BuildingStrategy.SkipBlocked;
        // SkipBlocked passes over Main and sends Farm and then Wall.
        RunIteration();
        Assert.Equal(new[] { (BuildingType.Farm, UpgradeType.Upgrade), (BuildingType.Wall, UpgradeType.Upgrade) }, Sent(blocked));

        // A refusal by the game is not a local block: even the strict strategy goes on past it.
        _configuration.Config.Building.Strategy = BuildingStrategy.StrictDominoPriority;
        // Clearing the towns leaves only the refused town in the next iteration.
        _game.Player.Towns.Clear();
        Town refused = AddTown(2, template: template);
        _game.Rejected.Add(BuildingType.Main);
        RunIteration();
        // The game refuses Main each time, yet Farm and Wall still go out, and Main is tried again
        // before each of them.
        Assert.Equal(new[] { BuildingType.Main, BuildingType.Farm, BuildingType.Main, BuildingType.Wall }, Sent(refused).Select(sent => sent.Item1));
    }

    [Fact]
    public void Resources_are_spent_locally_and_missing_resources_or_population_block_the_build()
    {
        var template = new Dictionary<BuildingType, int> { [BuildingType.Main] = 6, [BuildingType.Farm] = 6 };
        // 1,500 wood pays for Main at 1,000, leaving 500, too little for Farm; the second town has
        // 5 population against the 10 needed.
        Town poor = AddTown(1, wood: 1500, template: template);
        Town crowded = AddTown(2, population: 5, template: template);

        RunIteration();

        Assert.Equal(new[] { (BuildingType.Main, UpgradeType.Upgrade) }, Sent(poor));
        // The wood is taken off the town's local stock as soon as the order is sent.
        Assert.Equal(500, poor.GetResource(Resource.Wood));
        Assert.Empty(Sent(crowded));
    }

    [Fact]
    public void Buildings_above_the_template_are_torn_down_only_when_allowed_and_once_the_build_up_is_done()
    {
        // Main already meets its target of 5, and Wall at 5 against 3 is two levels too high.
        Town town = AddTown(1, template: new() { [BuildingType.Main] = 5, [BuildingType.Wall] = 3, [BuildingType.Hide] = 0 });

        RunIteration();
        Assert.Empty(_game.Upgrades);

        _configuration.Config.Building.TearDownAboveTemplate = true;
        RunIteration();
        // With tear-down allowed, Wall gets two downgrades, one for each level above its target.
        Assert.Equal(new[] { (BuildingType.Wall, UpgradeType.Downgrade), (BuildingType.Wall, UpgradeType.Downgrade) }, Sent(town));

        // Emptying the in-game queue and raising Main's target to 6 while Main cannot upgrade
        // leaves the build-up unfinished, so Wall must not be torn down either.
        town.BuildingQueue.ReplaceInGameOrders([]);
        town.BuildingTemplate = new BuildingTemplate { BuildingLevels = new Dictionary<BuildingType, int> { [BuildingType.Main] = 6, [BuildingType.Wall] = 3 } };
        town.Buildings[BuildingType.Main].CanUpgrade = false;
        RunIteration();
        Assert.Empty(_game.Upgrades);
    }

    [Fact]
    public void Auto_complete_takes_each_town_s_running_order_inside_the_last_4_55_and_waits_for_the_next_window()
    {
        var now = new DateTime(2025, 5, 1, 10, 0, 0);
        Town Town(params TimeSpan[] finishIn)
        {
            var town = new Town { ID = finishIn.Length, Name = "T" };
            // Each in-game order finishes at now plus one of the given spans.
            town.BuildingQueue.ReplaceInGameOrders(finishIn.Select(span => new BuildingOrder { FinishedBy = now + span }));
            return town;
        }
        Town inside = Town(TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(4));
        // 295 seconds is exactly 4:55; 296 is one second past it.
        Town edge = Town(TimeSpan.FromSeconds(295));
        Town outside = Town(TimeSpan.FromSeconds(296));
        Town due = Town(TimeSpan.Zero);
        Town later = Town(TimeSpan.FromMinutes(20));

        var free = AutoCompleteManager.FindFreeOrders([inside, edge, outside, due, later], now);

        // Only orders finishing after now and at most 295 seconds ahead count: the order due at
        // zero and the one at 296 seconds are left out.
        Assert.Equal(new[] { (inside, now.AddMinutes(4)), (edge, now.AddSeconds(295)) }, free.Select(f => (f.Town, f.Order.FinishedBy)));
        // The order at 296 seconds enters the window 296 - 295 = 1 second from now, which is the
        // earliest start here.
        Assert.Equal(now.AddSeconds(1), AutoCompleteManager.GetNextFreeWindowStart([inside, outside, later], now));
        // Both 20-minute orders enter the window at 1200 - 295 = 905 seconds.
        Assert.Equal(now.AddSeconds(905), AutoCompleteManager.GetNextFreeWindowStart([inside, later], now));
        Assert.Null(AutoCompleteManager.GetNextFreeWindowStart([inside, due], now));
    }
}
