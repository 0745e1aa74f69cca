/*
 * Tests that the hide plan and the village-upgrade plan derive their counts, totals and ratios
 * from the rows they are given. Each plan is built by hand from rows with known numbers, and every
 * expected value can be traced back to those rows.
 */
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using Xunit;

namespace GrepoBot.Tests.Models;

public class PlanTests
{
    [Fact]
    public void HidePlan_sums_planned_and_stored_silver()
    {
        var town = new Town();
        var plan = new HidePlan
        {
            Towns =
            [
                new TownHidePlan(town, 10, int.MaxValue, null, 5000, 4000, HideTownStatus.Planned),
                new TownHidePlan(town, 5, 1500, 1000, 900, 300, HideTownStatus.Full),
                new TownHidePlan(town, 0, 0, 0, 800, 0, HideTownStatus.NoHide),
                new TownHidePlan(town, 3, 10, 500, 2000, 1000, HideTownStatus.Planned),
            ]
        };

        // Two of the four rows have the Planned status, so two towns count as planned.
        Assert.Equal(2, plan.PlannedTowns.Count);
        // The expected 5000 matches the sixth argument summed over the two Planned rows: 4000 +
        // 1000.
        Assert.Equal(5000, plan.TotalToStore);
        // The third arguments add up to int.MaxValue + 1500 + 0 + 10, which is past the int range,
        // so the total is expected as a long.
        Assert.Equal((long)int.MaxValue + 1510, plan.TotalStored);
        Assert.Equal((3, 1), (plan.TownsWithHide, plan.UnlimitedHides));
        Assert.Equal(1d, plan.Towns[1].FillRatio);
        Assert.Null(plan.Towns[2].FillRatio);
    }

    [Fact]
    public void VillageUpgradePlan_sums_costs_and_missing_battle_points()
    {
        var a = new Village { ID = 1 };
        var b = new Village { ID = 2 };
        var plan = new VillageUpgradePlan
        {
            AvailableBattlePoints = 400,
            BattlePointsKnown = true,
            LockedVillages = [new VillageUpgradeStep(b, 0, 1, 200)],
            UpgradeSteps = [new VillageUpgradeStep(a, 1, 2, 150), new VillageUpgradeStep(a, 2, 3, 200)]
        };

        // The costs trace as follows: the unlock cost is the locked step's 200, and the upgrade
        // cost is 150 + 200 = 350. Their total is 550, and 550 less the 400 available battle
        // points leaves 150 missing.
        Assert.Equal((200, 350, 550, 150), (plan.UnlockCost, plan.UpgradeCost, plan.TotalCost, plan.MissingBattlePoints));
        // Both upgrade steps belong to village a, so they count as one village.
        Assert.Equal(1, plan.VillagesToUpgradeCount);
        Assert.False(plan.IsComplete);
        // BattlePointsKnown is left false here, so nothing is reported missing even though the
        // steps cost 350.
        Assert.Equal(0, new VillageUpgradePlan { UpgradeSteps = plan.UpgradeSteps }.MissingBattlePoints);
        Assert.True(new VillageUpgradePlan().IsComplete);
    }
}
