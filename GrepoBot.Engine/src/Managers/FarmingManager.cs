using System.Reactive.Linq;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Each iteration claims the loot of the player's owned farm villages. A looted village is on
/// cooldown for all the player's towns, so on every island only the first town by farming order
/// that <see cref="Town.ShouldSkipFarming"/> does not skip claims. With an active captain (when
/// the configuration asks for him) all islands are claimed in one request, otherwise village by
/// village. The next run starts when the first village can be looted again, plus the iteration wait.
/// </summary>
public class FarmingManager : ManagerBase, IFarmingManager
{
    private static readonly Random _random = new();

    private readonly IGameDataManager _gameData;
    private readonly IConfigurationManager _configManager;
    private readonly IDatabaseManager _database;
    private readonly Player _player;

    public FarmingManager(ILogger logger, IGameDataManager gameData, IConfigurationManager configManager, IDatabaseManager database)
        : base(logger)
    {
        _gameData = gameData;
        _configManager = configManager;
        _database = database;
        _player = gameData.Player;

        Changed.Where(change => change.PropertyName == nameof(NextIterationAt))
            .Subscribe(_ => this.RaisePropertyChanged(nameof(NextRunAt)));
    }

    /// <summary>
    /// Resources farmed today and in total by the current user, read from the database.
    /// </summary>
    public long FarmedToday { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public long TotalFarmed { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// True while an iteration reads and claims.
    /// </summary>
    public bool IsFarming { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public DateTime? NextRunAt => NextIterationAt;

    /// <summary>
    /// Iterations of this session that claimed loot.
    /// </summary>
    public int SuccessfulRuns { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
    {
        IsFarming = true;
        try
        {
            FarmingIterationResult result = await FarmAsync(_configManager.Config.Farming, ct);
            if (result.ShouldContinue)
                return IterationResult.Wait(result.WaitTime, result.Message ?? string.Empty);

            if (result.IsError)
            {
                _logger.Error(result.Message!);
                ReportError("Farming", result.Message!);
            }

            return IterationResult.Stop(result.Message ?? string.Empty);
        }
        finally
        {
            IsFarming = false;
        }
    }

    private async Task<FarmingIterationResult> FarmAsync(FarmingConfiguration config, CancellationToken ct)
    {
        if (_player.UserID == Guid.Empty)
            return FarmingIterationResult.StopWithError("Farming needs a logged-in user.");

        await LoadFarmedAsync();
        ReportActivity("Checking", "Reading the towns and farm villages...");
        await _gameData.UpdateVillagesAsync();

        bool withCaptain = config.FarmingWithCaptain && _player.IsAdviserActive(PlayerAdviser.Captain);
        if (config.FarmingWithCaptain && !withCaptain)
            _logger.Warn("The captain is not active; farming village by village.");

        if (withCaptain)
            await _gameData.UpdateFarmingOverviewAsync();
        else
            await _gameData.UpdateAllTownsResourcesAsync();

        HashSet<int> islandsWithVillages = _player.Villages.Items.Where(v => v.Owned).Select(v => v.Island.ID).ToHashSet();
        List<IGrouping<int, Town>> islands = _player.Towns.Items
            .Where(town => islandsWithVillages.Contains(town.Island.ID))
            .OrderBy(town => town.FarmingOrder ?? 0)
            .GroupBy(town => town.Island.ID)
            .ToList();
        if (islands.Count == 0)
            return FarmingIterationResult.StopWithError("No town of yours has an owned farm village on its island.");

        List<Town> farmers = [];
        foreach (IGrouping<int, Town> island in islands)
        {
            Town? farmer = island.FirstOrDefault(town => !town.ShouldSkipFarming(config));
            if (farmer is null)
                _logger.Info($"Every town on [{island.First().Island.Name}] is full; its villages are not farmed.");
            else
                farmers.Add(farmer);
        }

        TimeSpan iterationWait = TimeSpan.FromSeconds(config.IterationWaitDuration.GetRandom(_random));
        if (farmers.Count == 0)
            return FarmingIterationResult.Wait(iterationWait, "Every town is full.");

        int option = config.FarmingOption;
        Dictionary<int, int> claimable = withCaptain
            ? await _gameData.GetFarmingLoadsAsync(farmers, option)
            : await GetClaimableAsync(farmers, option);
        List<Town> ready = farmers.Where(town => claimable.GetValueOrDefault(town.ID) > 0).ToList();

        if (ready.Count > 0)
        {
            ReportActivity("Farming", $"Claiming for {ready.Count} towns...");
            if (withCaptain)
                await _gameData.ClaimFarmingLoadsAsync(ready, option);
            else
                await ClaimVillageByVillageAsync(ready, config, ct);
        }

        // Loot is counted per resource: claiming 100 gives 100 wood, stone and iron each.
        long farmed = 0;
        List<DateTime> lootTimes = [];
        foreach (Town town in farmers)
        {
            (int left, DateTime next) = await _gameData.GetTownFarmVillagesAsync(town, option);
            int loot = Math.Max(0, claimable.GetValueOrDefault(town.ID) - left);
            farmed += 3L * loot;
            lootTimes.Add(next);
            if (loot > 0 && config.StoreSilverInHide)
                await StoreSilverAsync(town, loot);
        }

        if (!withCaptain && ready.Count > 0)
            await _gameData.UpdateAllTownsResourcesAsync();

        string summary = "Nothing to claim.";
        if (farmed > 0)
        {
            await _database.AllotFarmedResourcesAsync(farmed);
            await LoadFarmedAsync();
            await _gameData.RefreshMapFarmTownsAsync();
            SuccessfulRuns++;
            summary = $"Farmed {farmed.ToKiloFormat()} resources.";
            _logger.Success($"Farmed {farmed} resources for {ready.Count} towns.");
        }

        // A village that is still ready (its claim failed) gives no extra wait.
        TimeSpan untilLoot = lootTimes.Min() - DateTime.Now;
        TimeSpan wait = (untilLoot > TimeSpan.Zero ? untilLoot : TimeSpan.Zero) + iterationWait;
        return FarmingIterationResult.Wait(wait, $"{summary} Next run at {DateTime.Now + wait:T}.");
    }

    private async Task<Dictionary<int, int>> GetClaimableAsync(List<Town> towns, int option)
    {
        var claimable = new Dictionary<int, int>();
        foreach (Town town in towns)
            claimable[town.ID] = (await _gameData.GetTownFarmVillagesAsync(town, option)).Claimable;

        return claimable;
    }

    /// <summary>
    /// Claims each ready owned village on the towns' islands, waiting the villages wait between claims.
    /// </summary>
    private async Task ClaimVillageByVillageAsync(List<Town> towns, FarmingConfiguration config, CancellationToken ct)
    {
        bool first = true;
        foreach (Town town in towns)
        {
            List<Village> villages = _player.Villages.Items
                .Where(v => v.Owned && v.Island.ID == town.Island.ID && v.LootAvailableAt <= DateTime.Now)
                .ToList();
            foreach (Village village in villages)
            {
                if (!first)
                    await Task.Delay(TimeSpan.FromSeconds(config.VillagesWaitDuration.GetRandom(_random)), ct);
                first = false;

                ReportActivity("Farming", $"Claiming [{village.Name}] for [{town.Name}]...");
                await _gameData.ClaimVillageAsync(village, town, config.FarmingOption);
            }
        }
    }

    /// <summary>
    /// Stores the farmed silver in the town's hide, as much as the hide still takes.
    /// </summary>
    private async Task StoreSilverAsync(Town town, int silver)
    {
        HideState hide = await _gameData.GetHideAsync(town);
        int room = hide.Capacity is int capacity ? capacity - hide.Stored : int.MaxValue;
        int amount = Math.Min(silver, Math.Min(hide.Silver, room));
        if (amount > 0 && await _gameData.StoreSilverInHideAsync(town, amount))
            town.StoreSilverInHide(amount);
    }

    public async Task LoadFarmedAsync()
    {
        FarmedToday = await _database.GetFarmedResourcesTodayAsync();
        TotalFarmed = await _database.GetTotalFarmedResourcesAsync();
    }
}
