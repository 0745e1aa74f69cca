/*
 * Tests the hide planner in two ways. The first is its per-town decision table: status and amount
 * to store from hide level, stored silver, capacity, available silver and the configuration. The
 * second is one HideManager iteration against FakeGameData. That test starts the manager, waits
 * until the first iteration has set NextIterationAt, and stops it. It then checks the hides, the
 * town's iron and espionage storage, and the plan built after storing.
 */
using DynamicData;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Engine;
using Xunit;

namespace GrepoBot.Tests.Hide;

[Collection("AppData")]
public class HideManagerTests : IDisposable
{
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();

    /// <summary>
    /// AutomationLock is a shared singleton; it is unlocked before each test so the manager is free
    /// to run.
    /// </summary>
    public HideManagerTests() => AutomationLock.Instance.Unlock();

    public void Dispose() => _logger.Dispose();

    /// <summary>
    /// With MinimumAmount and SilverReserve both 1000, take the row 5/1000/10000/5000: 4000 silver
    /// is above the reserve and 9000 is free, so 4000 is stored. In 5/3000/5000/5000 only 2000 is
    /// free. 1800 silver leaves just 800 above the reserve, under the minimum, so the town waits. A
    /// null capacity does not cap the amount.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0, 9000, true, HideTownStatus.NoHide, 0)]
    [InlineData(5, 0, 5000, 9000, false, HideTownStatus.Disabled, 0)]
    [InlineData(5, 5000, 5000, 9000, true, HideTownStatus.Full, 0)]
    [InlineData(5, 1000, 5000, 1800, true, HideTownStatus.Waiting, 0)]
    [InlineData(5, 1000, 10000, 5000, true, HideTownStatus.Planned, 4000)]
    [InlineData(5, 3000, 5000, 5000, true, HideTownStatus.Planned, 2000)]
    [InlineData(10, 900000, null, 5000, true, HideTownStatus.Planned, 4000)]
    public void A_town_stores_its_silver_above_the_reserve_up_to_the_free_room_once_it_reaches_the_minimum(
        int level, int stored, int? capacity, int silver, bool enabled, HideTownStatus status, int toStore)
    {
        var config = new HideConfiguration { MinimumAmount = 1000, SilverReserve = 1000 };
        config.SetTownEnabled(7, enabled);

        TownHidePlan plan = HidePlanner.PlanTown(new Town { ID = 7 }, new HideState(7, level, stored, capacity, silver), config);

        Assert.Equal((status, toStore), (plan.Status, plan.ToStore));
    }

    [Fact]
    public void An_iteration_stores_the_planned_silver_through_the_game_and_shows_the_hides_after_it()
    {
        var athens = new Town { ID = 1, Name = "Athens" };
        var sparta = new Town { ID = 2, Name = "Sparta" };
        // The 6000 set here is the resource that the store later empties, read back as iron.
        athens.UpdateResources(0, 0, 6000);
        _game.Player.Towns.AddOrUpdate([athens, sparta]);
        _game.Hides[1] = new HideState(1, 10, 15000, null, 6000);
        // Sparta holds 500 silver, below the minimum of 1000, so only Athens stores.
        _game.Hides[2] = new HideState(2, 4, 1500, 4000, 500);
        var configuration = new ConfigurationManager(_logger);
        configuration.Config.Hide.MinimumAmount = 1000;
        configuration.Config.Hide.SilverReserve = 0;
        var manager = new HideManager(_logger, _game, configuration);

        manager.Start();
        // Waits up to ten seconds for the first iteration to finish.
        Assert.True(SpinWait.SpinUntil(() => manager.NextIterationAt is not null, TimeSpan.FromSeconds(10)));
        manager.Stop();

        // 15000 + 6000 = 21000 stored, with the hide's silver down to 0.
        Assert.Equal(new HideState(1, 10, 21000, null, 0), _game.Hides[1]);
        Assert.Equal((0, 6000), (athens.GetResource(Resource.Iron), athens.EspionageStorage));
        Assert.Equal(6000, manager.StoredThisSession);
        Assert.Equal(new[] { HideTownStatus.Waiting, HideTownStatus.Waiting }, manager.LastPlan!.Towns.Select(t => t.Status));
        // After storing, both towns wait. The total is 21000 + 1500 = 22500.
        Assert.Equal(22500, manager.LastPlan.TotalStored);
    }
}
