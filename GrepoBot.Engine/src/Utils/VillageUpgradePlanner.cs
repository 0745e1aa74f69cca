using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;

namespace GrepoBot.Engine.Utils;

public static class VillageUpgradePlanner
{
    /// <summary>
    /// Owned villages below <paramref name="targetLevel"/> get one step per missing level; only the
    /// next level's cost is known, later steps cost 0. Locked villages become unlock steps (level
    /// 0 to 1, cost of their relation) when <paramref name="unlockBeforeUpgrade"/> is set and are
    /// counted as skipped otherwise. <paramref name="unlockedVillagesCount"/> is not part of the
    /// plan.
    /// </summary>
    public static VillageUpgradePlan CreatePlan(
        List<Village> villages,
        int targetLevel,
        bool unlockBeforeUpgrade,
        int? availableBattlePoints,
        int unlockedVillagesCount)
    {
        List<Village> owned = villages.Where(v => v.Owned).ToList();
        List<Village> locked = villages.Where(v => !v.Owned).ToList();

        List<VillageUpgradeStep> upgradeSteps = [];
        foreach (Village village in owned.OrderBy(v => v.ExpansionStage).ThenBy(v => v.ID))
        {
            // An upgrading village already reaches the next level; its steps start there.
            int fromLevel = village.IsUpgrading ? village.ExpansionStage + 1 : village.ExpansionStage;
            for (int level = fromLevel; level < targetLevel; level++)
            {
                int cost = level == village.ExpansionStage ? village.NextUpgradeCost ?? 0 : 0;
                upgradeSteps.Add(new VillageUpgradeStep(village, level, level + 1, cost));
            }
        }

        return new VillageUpgradePlan
        {
            AvailableBattlePoints = availableBattlePoints ?? 0,
            BattlePointsKnown = availableBattlePoints.HasValue,
            SkippedLockedCount = unlockBeforeUpgrade ? 0 : locked.Count,
            OwnedCount = owned.Count,
            LevelDistribution = owned.GroupBy(v => v.ExpansionStage).ToDictionary(g => g.Key, g => g.Count()),
            TargetLevel = targetLevel,
            UpgradingCount = owned.Count(v => v.IsUpgrading),
            LockedVillages = unlockBeforeUpgrade
                ? locked.Select(v => new VillageUpgradeStep(v, 0, 1, v.NextUpgradeCost ?? 0)).ToList()
                : [],
            UpgradeSteps = upgradeSteps
        };
    }
}
