/*
 * Stores the towns' silver in their hides as a looping manager. Each iteration reads every town's
 * hide from the game in name order and lets HidePlanner turn them and the hide settings into a
 * plan. It then asks the game to store each planned amount, pausing a random time between
 * requests, and reads the hides again. A store the game accepts is also applied to the local town
 * and added to the session total. The iteration ends by asking to wait a random time drawn from
 * the recheck interval.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Stores the towns' silver in their hides. Each iteration reads every hide, stores the planned
/// amounts through the game and reads the hides again, so LastPlan shows them after storing.
/// </summary>
public class HideManager(
    ILogger logger,
    IGameDataManager gameData,
    IConfigurationManager configManager)
    : ManagerBase(logger), IHideManager
{
    private static readonly Random _random = new();
    private static readonly TimeSpanRange _recheckInterval = new(TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(20));

    private const int STORE_DELAY_MIN_MS = 1000;
    /// <summary>
    /// Random.Next excludes its upper bound, so the +1 where these are used makes the pause
    /// anywhere from 1000 to 3000 ms inclusive.
    /// </summary>
    private const int STORE_DELAY_MAX_MS = 3000;

    private readonly IGameDataManager _gameData = gameData;
    private readonly IConfigurationManager _configManager = configManager;

    public HidePlan? LastPlan { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public long StoredThisSession { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// Reads every town's hide from the game and plans it; the plan becomes LastPlan.
    /// </summary>
    public async Task RefreshAsync()
    {
        var towns = new List<(Town, HideState)>();
        // Hides are read one town at a time, sorted by name with the current culture, so the plan
        // and the store messages follow that order.
        foreach (Town town in _gameData.Player.Towns.Items.OrderBy(town => town.Name, StringComparer.CurrentCulture))
        {
            towns.Add((town, await _gameData.GetHideAsync(town)));
        }

        LastPlan = HidePlanner.CreatePlan(towns, _configManager.Config.Hide);
    }

    protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
    {
        ReportActivity("Checking", Resources.Hide_Status_Refreshing);
        await RefreshAsync();

        // RefreshAsync has just set LastPlan, which is why the null-forgiving read is used here.
        IReadOnlyList<TownHidePlan> planned = LastPlan!.PlannedTowns;
        long stored = 0;
        for (int i = 0; i < planned.Count; i++)
        {
            // There is no pause before the first store, only between consecutive ones; a cancelled
            // ct makes the delay throw and ends the iteration.
            if (i > 0)
            {
                await Task.Delay(_random.Next(STORE_DELAY_MIN_MS, STORE_DELAY_MAX_MS + 1), ct);
            }

            TownHidePlan town = planned[i];
            // Progress is the share of towns already handled: for the third of four towns, 2 * 100
            // / 4 = 50.
            ReportActivity("Storing", $"Storing {town.ToStore:N0} silver in {town.Town.Name} ({i + 1}/{planned.Count})...", i * 100 / planned.Count);
            if (await _gameData.StoreSilverInHideAsync(town.Town, town.ToStore))
            {
                // Only a store the game accepts changes the local town and the totals; a refused
                // store is passed over without a report.
                town.Town.StoreSilverInHide(town.ToStore);
                stored += town.ToStore;
                StoredThisSession += town.ToStore;
                _logger.Info($"Stored {town.ToStore} silver in the hide of [{town.Town.Name}].");
            }
        }

        if (planned.Count > 0)
        {
            // The second read runs only when something was planned, so LastPlan then shows the
            // hides after storing.
            await RefreshAsync();
        }

        if (stored > 0)
        {
            ReportSuccess("Storing", $"Stored {stored:N0} silver in the hides.", showToast: false);
        }

        TimeSpan wait = TimeSpan.FromSeconds(_recheckInterval.GetRandom(_random));
        return IterationResult.Wait(wait, $"Stored {stored:N0} silver. Next check at {DateTime.Now + wait:t}.");
    }
}
