/*
 * Checks VillageUpgradePlanner.CreatePlan on four villages: one at level 1, one already upgrading
 * to level 3, one at the target level 4 and one not owned. The plan has to split steps per missing
 * level, add unlocks only when asked, count villages and keep the battle points.
 */
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using Xunit;

namespace GrepoBot.Tests.Farming;

public class VillageUpgradePlannerTests
{
    /// <summary>
    /// Only the next level's cost is set, so only the first step gets a price.
    /// </summary>
    private readonly Village _low = new() { ID = 1, Owned = true, ExpansionStage = 1, NextUpgradeCost = 100 };
    private readonly Village _upgrading = new() { ID = 2, Owned = true, ExpansionStage = 3, NextUpgradeCost = 300, ExpansionAt = DateTime.Now.AddMinutes(5) };
    private readonly Village _done = new() { ID = 3, Owned = true, ExpansionStage = 4 };
    private readonly Village _locked = new() { ID = 4, NextUpgradeCost = 250 };

    [Fact]
    public void Owned_villages_get_a_step_per_missing_level_and_locked_ones_an_unlock_when_asked()
    {
        // The target level is 4, unlocks are requested and 500 battle points are given.
        VillageUpgradePlan plan = VillageUpgradePlanner.CreatePlan([_done, _upgrading, _low, _locked], 4, true, 500, 3);

        // Only the next level's cost is known; an upgrading village already reaches the target.
        Assert.Equal([(1, 2, 100), (2, 3, 0), (3, 4, 0)], plan.UpgradeSteps.Select(s => (s.FromLevel, s.ToLevel, s.Cost)));
        Assert.All(plan.UpgradeSteps, step => Assert.Same(_low, step.Village));
        VillageUpgradeStep unlock = Assert.Single(plan.LockedVillages);
        Assert.Equal((_locked, 0, 1, 250), (unlock.Village, unlock.FromLevel, unlock.ToLevel, unlock.Cost));
        // Three villages are owned and one is upgrading. No locked village is skipped, because
        // unlocks were requested.
        Assert.Equal((3, 1, 0, 500, true), (plan.OwnedCount, plan.UpgradingCount, plan.SkippedLockedCount, plan.AvailableBattlePoints, plan.BattlePointsKnown));
        // Only owned villages appear, one each at levels 1, 3 and 4.
        Assert.Equal(new Dictionary<int, int> { [1] = 1, [3] = 1, [4] = 1 }, plan.LevelDistribution);

        // With unlocks off, the locked village counts as skipped. A null for battle points leaves
        // BattlePointsKnown false.
        VillageUpgradePlan withoutUnlocks = VillageUpgradePlanner.CreatePlan([_low, _locked], 4, false, null, 1);

        Assert.Empty(withoutUnlocks.LockedVillages);
        Assert.Equal((1, false), (withoutUnlocks.SkippedLockedCount, withoutUnlocks.BattlePointsKnown));
    }
}
