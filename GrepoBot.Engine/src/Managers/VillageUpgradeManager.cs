/*
 * Runs repeated iterations that spend battle points to unlock villages and then upgrade owned
 * ones, considering only villages on islands where the player has a town. Each iteration refreshes
 * game data, builds a plan through VillageUpgradePlanner, unlocks first, rebuilds the plan if
 * anything was unlocked, then upgrades unless an unlock was stopped by cost. The battle point
 * balance is kept in _battlePoints across these steps and is lowered locally when an action result
 * does not report a new balance. The iteration's outcome picks the next wait: until the earliest
 * running upgrade ends, 30 minutes when short of points, a random interval after progress, or 5
 * minutes when nothing happened; a complete plan stops the manager.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

public class VillageUpgradeManager(
    ILogger logger,
    IGameDataManager gameData,
    IConfigurationManager configManager)
    : ManagerBase(logger), IVillageUpgradeManager
{
    /// <summary>
    /// Shared by the click delays and the randomised iteration waits.
    /// </summary>
    private static readonly Random _random = new();

    // How long to wait before trying again when there are not enough battle points.
    private static readonly TimeSpan _notEnoughBattlePointsWait = TimeSpan.FromMinutes(30);

    // How long to wait when no village could be unlocked or upgraded in an iteration.
    private static readonly TimeSpan _nothingDoneWait = TimeSpan.FromMinutes(5);

    // Random delay between clicks.
    private const int CLICK_DELAY_MIN_MS = 1000;
    private const int CLICK_DELAY_MAX_MS = 3000;

    private readonly IGameDataManager _gameData = gameData;
    private readonly IConfigurationManager _configManager = configManager;
    private readonly Player _player = gameData.Player; // Store reference to player in a field to avoid repeated property access

    /// <summary>
    /// Null when the plan could not read the balance; a lifted comparison such as null &lt; cost is
    /// false, so an unknown balance never blocks an action.
    /// </summary>
    private int? _battlePoints;
    /// <summary>
    /// Makes the battle point warning appear only on the first blocked iteration of a streak;
    /// cleared once upgrades are running or the block is gone.
    /// </summary>
    private bool _wasBlockedByBattlePoints;
    /// <summary>
    /// Raises a change notification and counts every successful unlock and upgrade across all
    /// iterations.
    /// </summary>
    public int CompletedActions { get; private set => this.RaiseAndSetIfChanged(ref field, value); }
    protected override string CurrentAction { get; set; }
    /// <summary>
    /// Towns and villages are refreshed before being read, and villages are filtered to islands
    /// holding one of the player's towns because actions are issued from such a town.
    /// </summary>
    public async Task<VillageUpgradePlan> CreatePlanAsync()
    {
        FarmingConfiguration config = _configManager.Config.Farming;

        await _gameData.UpdatePlayerTownsAsync();
        await _gameData.UpdateVillagesAsync();

        int? battlePoints = await _gameData.GetAvailableBattlePointsAsync();
        HashSet<int> islandsWithTown = _player.Towns.Items.Select(t => t.Island.ID).ToHashSet();

        return VillageUpgradePlanner.CreatePlan(
            _player.Villages.Items.Where(v => islandsWithTown.Contains(v.Island.ID)).ToList(),
            config.VillageUpgradeTargetLevel,
            config.UnlockVillagesBeforeUpgrade,
            battlePoints,
            _player.UnlockedVillagesCount);
    }

    protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
    {
        ReportActivity("Checking", Resources.VillageUpgrade_Status_Checking, 0);

        VillageUpgradePlan plan = await CreatePlanAsync();
        _battlePoints = plan.BattlePointsKnown ? plan.AvailableBattlePoints : null;

        if (plan.IsComplete)
            return Complete(plan);

        int unlocked = 0, upgraded = 0;
        // Holds the cost of the first step that could not be afforded; a value means the iteration
        // stopped early for lack of battle points.
        int? blockedByCost = null;

        if (plan.LockedVillages.Count > 0)
        {
            // Unlock villages first.
            (unlocked, blockedByCost) = await UnlockVillagesAsync(plan.LockedVillages, ct);

            // Unlocking changes ownership and the balance, so the upgrade steps must come from a
            // fresh plan.
            if (unlocked > 0) // battle points have likely changed, so re-read them.
            {
                plan = await CreatePlanAsync();
                _battlePoints = plan.BattlePointsKnown ? plan.AvailableBattlePoints : null;
            }
        }

        // When unlocking stopped for cost, upgrading is skipped this iteration.
        if (!blockedByCost.HasValue)
            (upgraded, blockedByCost) = await UpgradeVillagesAsync(plan, ct);

        // Refreshed so the next-run calculation sees the IsUpgrading and ExpansionAt state of
        // upgrades just started.
        await _gameData.UpdateVillagesAsync();
        return CalculateNextIteration(plan.TargetLevel, unlocked, upgraded, blockedByCost);
    }

    private IterationResult CalculateNextIteration(int targetLevel, int unlocked, int upgraded, int? blockedByCost)
    {
        string summary = string.Format(Resources.VillageUpgrade_Summary_Format, unlocked, upgraded);

        if ((unlocked + upgraded) > 0)
            _logger.Success($"Village upgrades: unlocked {unlocked} and upgraded {upgraded} villages (target level {targetLevel}).");

        // If at least one village is upgrading, wait until the earliest upgrade finishes and check again.
        List<Village> upgrading = [.. _player.Villages.Items.Where(v => v.Owned && v.IsUpgrading)];
        // Running upgrades take priority over a battle point block, because their completion is
        // the next point at which progress is possible.
        if (upgrading.Count > 0)
        {
            _wasBlockedByBattlePoints = false;

            // Relies on ExpansionAt having a value for every village that is upgrading.
            DateTime earliest = upgrading.Min(v => v.ExpansionAt!.Value);
            // Adds random seconds after the finish, e.g. earliest 12:00:00 plus 40 gives 12:00:40.
            DateTime nextRun = earliest.AddSeconds(_configManager.Config.Farming.IterationWaitDuration.GetRandom(_random));
            _logger.Info($"{upgrading.Count} villages are being upgraded. Next check at {nextRun:T}.");
            return WaitUntil(nextRun, $"{summary} {string.Format(Resources.VillageUpgrade_Status_WaitingForUpgrades, upgrading.Count, nextRun.ToShortTimeString())}");
        }

        // No upgrade in progress and no village progressed. If battle points are the only obstacle, wait them out.
        if (blockedByCost.HasValue)
        {
            DateTime nextRun = DateTime.Now.Add(_notEnoughBattlePointsWait);
            // The needed amount is the cost of the single step that was blocked, not the total
            // remaining.
            string message = string.Format(Resources.VillageUpgrade_Status_NotEnoughBattlePoints, _battlePoints.GetValueOrDefault(), blockedByCost, nextRun.ToShortTimeString());
            _logger.Warn($"Not enough battle points to continue with village upgrades ({_battlePoints.GetValueOrDefault()} available, {blockedByCost} needed).");

            if (!_wasBlockedByBattlePoints)
            {
                ReportWarning("Battle Points", message);
                _wasBlockedByBattlePoints = true;
            }

            return IterationResult.Wait(_notEnoughBattlePointsWait, message);
        }

        _wasBlockedByBattlePoints = false;

        // Progress without a running upgrade, e.g. only unlocks, is followed by a short randomised
        // wait.
        if ((unlocked + upgraded) > 0)
            return IterationResult.Wait(TimeSpan.FromSeconds(_configManager.Config.Farming.IterationWaitDuration.GetRandom(_random)), summary);

        _logger.Warn($"No village could be unlocked or upgraded. Trying again in {_nothingDoneWait.TotalMinutes:0} minutes.");
        return IterationResult.Wait(_nothingDoneWait, Resources.VillageUpgrade_Status_NothingDone);
    }

    private IterationResult Complete(VillageUpgradePlan plan)
    {
        string summary = string.Format(Resources.VillageUpgrade_Status_Completed, plan.TargetLevel);
        _logger.Success($"All {plan.OwnedCount} farming villages reached level {plan.TargetLevel}. Village upgrader stopped.");
        ReportSuccess("Completed", summary, true);
        return IterationResult.Stop(summary);
    }

    /// <summary>
    /// Random.Next excludes its upper bound, so the +1 makes 3000 ms reachable; delays range 1000
    /// to 3000 ms.
    /// </summary>
    private static Task DelayBetweenClicksAsync(CancellationToken ct) => Task.Delay(_random.Next(CLICK_DELAY_MIN_MS, CLICK_DELAY_MAX_MS + 1), ct);

    // Unlock and upgrade actions are issued from a town on the village's island.
    private Town? FindTownOnIsland(Village village) => _player.Towns.Items.FirstOrDefault(t => t.Island.ID == village.Island.ID);

    /// <summary>
    /// Returns how many unlocks succeeded and, if one could not be afforded, its cost; a failed
    /// unlock ends the loop but returns null so upgrading still runs.
    /// </summary>
    private async Task<(int Done, int? BlockedByCost)> UnlockVillagesAsync(IReadOnlyList<VillageUpgradeStep> steps, CancellationToken ct)
    {
        int done = 0;
        foreach (VillageUpgradeStep step in steps)
        {
            ct.ThrowIfCancellationRequested();

            // Check again in case battle points changed because an earlier action completed.
            if (_battlePoints < step.Cost)
                return (done, step.Cost);

            Town? town = FindTownOnIsland(step.Village);
            if (town == null)
            {
                _logger.Warn($"No town found on the island of village [{step.Village.Name}], skipping unlock.");
                continue;
            }

            // Progress percent, e.g. 1 done of 4 steps gives 25.
            ReportActivity("Unlocking", string.Format(Resources.VillageUpgrade_Status_Unlocking, done + 1, steps.Count), (int)(done * 100.0 / steps.Count));

            VillageActionResult result = await _gameData.UnlockVillageAsync(step.Village, town);
            if (!result.Success)
            {
                _logger.Warn($"Failed to unlock village [{step.Village.Name}] on [{step.Village.Island.Name}]: {result.Error}");
                break;
            }

            _logger.Info($"Unlocked village [{step.Village.Name}] on [{step.Village.Island.Name}] for {step.Cost} battle points.");
            // Prefers the balance reported by the game; otherwise subtracts the cost locally, and
            // a null balance stays null.
            _battlePoints = result.AvailableBattlePoints ?? (_battlePoints - step.Cost);
            done++;
            CompletedActions++;

            await DelayBetweenClicksAsync(ct);
        }

        return (done, null);
    }

    /// <summary>
    /// Upgrades only steps starting at the village's current stage; a rejection on one island skips
    /// that island's remaining steps but the loop carries on with other islands.
    /// </summary>
    private async Task<(int Done, int? BlockedByCost)> UpgradeVillagesAsync(VillageUpgradePlan plan, CancellationToken ct)
    {
        // Only owned villages that are not already upgrading can be upgraded now.
        List<VillageUpgradeStep> steps = [.. plan.UpgradeSteps.Where(step => step.Village.Owned && !step.Village.IsUpgrading && step.FromLevel == step.Village.ExpansionStage)];
        // Islands where an upgrade was already rejected this iteration; there is no point asking again.
        HashSet<int> failedIslands = [];

        int done = 0, attempted = 0;
        foreach (VillageUpgradeStep step in steps)
        {
            ct.ThrowIfCancellationRequested();

            // Checked before counting the attempt, so a blocked step returns without touching the
            // progress counters.
            if (_battlePoints < step.Cost)
                return (done, step.Cost);

            // Counts skipped steps too, so progress reflects position in the list rather than
            // successful upgrades.
            attempted++;
            Village village = step.Village;
            if (failedIslands.Contains(village.Island.ID))
                continue;

            Town? town = FindTownOnIsland(village);
            if (town == null)
            {
                _logger.Warn($"No town found on the island of village [{village.Name}], skipping upgrade.");
                continue;
            }

            // E.g. the third of six steps reports 50 percent.
            ReportActivity("Upgrading", string.Format(Resources.VillageUpgrade_Status_Upgrading, attempted, steps.Count), (int)(attempted * 100.0 / steps.Count));

            VillageActionResult result = await _gameData.UpgradeVillageAsync(village, town);
            if (!result.Success)
            {
                _logger.Warn($"Failed to upgrade village [{village.Name}] on [{village.Island.Name}]: {result.Error}");
                failedIslands.Add(village.Island.ID);
                continue;
            }

            _logger.Info($"Upgrading village [{village.Name}] on [{village.Island.Name}] to level {step.ToLevel} for {step.Cost} battle points.");
            _battlePoints = result.AvailableBattlePoints ?? (_battlePoints - step.Cost);
            done++;
            CompletedActions++;

            await DelayBetweenClicksAsync(ct);
        }

        return (done, null);
    }

    private static IterationResult WaitUntil(DateTime nextRun, string summary)
    {
        TimeSpan wait = nextRun - DateTime.Now;
        // Never waits less than 5 seconds, so a nextRun already in the past, e.g. 10 seconds ago,
        // still yields a 5 second wait.
        return IterationResult.Wait(wait > TimeSpan.FromSeconds(5) ? wait : TimeSpan.FromSeconds(5), summary);
    }
}
