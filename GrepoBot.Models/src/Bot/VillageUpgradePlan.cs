namespace GrepoBot.Models.Bot;

using System.Collections.Generic;
using System.Linq;
using GrepoBot.Models.Entities;

public class VillageUpgradePlan
{
    /// <summary>
    /// Total battle points the player has available.
    /// </summary>
    public int AvailableBattlePoints { get; init; }

    /// <summary>True when the player's battle point total is known.</summary>
    public bool BattlePointsKnown { get; init; }

    /// <summary>
    /// Complete only when no village is locked, no upgrade step remains and no village is currently
    /// upgrading.
    /// </summary>
    public bool IsComplete => LockedVillages.Count == 0 && UpgradeSteps.Count == 0 && UpgradingCount == 0;

    public int SkippedLockedCount { get; init; }

    /// <summary>Battle points still needed on top of <see cref="AvailableBattlePoints" />.</summary>
    public int MissingBattlePoints => BattlePointsKnown ? System.Math.Max(0, TotalCost - AvailableBattlePoints) : 0;

    public int OwnedCount { get; init; }

    /// <summary>
    /// Keyed by village level, value is the number of villages at that level.
    /// </summary>
    public IReadOnlyDictionary<int, int> LevelDistribution { get; init; } = new Dictionary<int, int>();

    public int TargetLevel { get; init; }

    /// <summary>
    /// For example, unlocks costing 200 and upgrades costing 350 give 550. With 400 points
    /// available and the total known, MissingBattlePoints is 150.
    /// </summary>
    public int TotalCost => UnlockCost + UpgradeCost;

    /// <summary>Battle points to unlock the <see cref="LockedVillages" />.</summary>
    public int UnlockCost => LockedVillages.Sum(step => step.Cost);

    /// <summary>Battle points to raise the <see cref="UpgradeSteps" />.</summary>
    public int UpgradeCost => UpgradeSteps.Sum(step => step.Cost);

    public int UpgradingCount { get; init; }

    /// <summary>
    /// One village can have several steps, so villages are counted by distinct ID. Three steps on
    /// the same village count as 1.
    /// </summary>
    public int VillagesToUpgradeCount => UpgradeSteps.Select(step => step.Village.ID).Distinct().Count();

    public IReadOnlyList<VillageUpgradeStep> LockedVillages { get; init; } = [];

    public IReadOnlyList<VillageUpgradeStep> UpgradeSteps { get; init; } = [];
}

/// <summary>
/// This record serves both the locked-village entries and the level raises, with Cost in battle
/// points.
/// </summary>
public record VillageUpgradeStep(Village Village, int FromLevel, int ToLevel, int Cost);
