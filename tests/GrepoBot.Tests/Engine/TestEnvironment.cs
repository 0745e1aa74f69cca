using System.Runtime.CompilerServices;
using GrepoBot.Dal;
using GrepoBot.Engine.Logging;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace GrepoBot.Tests.Engine;

/// <summary>
/// Points the application data folders (AppPaths) at a temporary folder for the whole test run,
/// so no test touches the user's own configuration, database or logs.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "grepobot-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // The folders must exist: the system reports no application data folder otherwise.
        foreach ((string variable, string folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    public static Logger CreateLogger() => new(Path.Combine(Root, "logs"));

    /// <summary>
    /// A context on a new SQLite file of its own.
    /// </summary>
    public static AppDbContext CreateDbContext(string file) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()).Options);
}

/// <summary>
/// Stands in for the game: refreshes do nothing, reads return what the test set, upgrades are
/// recorded and accepted unless the building is rejected.
/// </summary>
internal sealed class FakeGameData : IGameDataManager
{
    public Player Player { get; } = new();
    public int OrderRefreshes { get; private set; }
    public int DataRefreshes { get; private set; }
    public List<(Town Town, BuildingType Building, UpgradeType UpgradeType)> Upgrades { get; } = [];
    public HashSet<BuildingType> Rejected { get; } = [];
    public Exception? Failure { get; set; }

    public Task UpdateBuildingOrdersAsync()
    {
        OrderRefreshes++;
        return Failure is null ? Task.CompletedTask : Task.FromException(Failure);
    }

    /// <summary>
    /// Hides by town id and the bandit camp: a store moves the silver, a won attack moves the camp
    /// to the next stage (cleared after LastBanditStage) with a reward pending, a refused one
    /// answers BanditCampRefusal; attacks and claims are listed in BanditCampCalls.
    /// </summary>
    public Dictionary<int, HideState> Hides { get; } = [];
    public BanditCampState BanditCamp { get; set; } = new(1, false, new Dictionary<UnitType, int> { [UnitType.Sword] = 20, [UnitType.Slinger] = 5 }, false, 0);
    public int LastBanditStage { get; set; } = 100;
    public string? BanditCampRefusal { get; set; }
    public List<string> BanditCampCalls { get; } = [];

    public Task<HideState> GetHideAsync(Town town) => Task.FromResult(Hides[town.ID]);
    public Task<bool> StoreSilverInHideAsync(Town town, int amount)
    {
        Hides[town.ID] = Hides[town.ID] with { Stored = Hides[town.ID].Stored + amount, Silver = Hides[town.ID].Silver - amount };
        return Task.FromResult(true);
    }

    public Task UpdateUnitsAsync() => Task.CompletedTask;
    public Task<BanditCampState> GetBanditCampAsync() => Task.FromResult(BanditCamp);
    public Task<BanditCampAttackResult> AttackBanditCampAsync(Town town, IReadOnlyDictionary<UnitType, int> units)
    {
        BanditCampCalls.Add($"attack {BanditCamp.Stage} from {town.ID} with {string.Join(" ", units.Select(unit => $"{unit.Value} {unit.Key}"))}");
        if (BanditCampRefusal is not null)
            return Task.FromResult(new BanditCampAttackResult(BanditCampRefusal, false, BanditCamp.Stage, 0));

        int stage = BanditCamp.Stage;
        BanditCamp = BanditCamp with { Stage = stage + 1, Completed = stage == LastBanditStage, HasPendingReward = true, BattlePointsToday = BanditCamp.BattlePointsToday + 10 * stage };
        return Task.FromResult(new BanditCampAttackResult(null, true, stage + 1, 10 * stage, 1000 + 10 * stage));
    }

    public Task<bool> ClaimBanditCampRewardAsync(Town town, BanditCampRewardHandling handling)
    {
        BanditCampCalls.Add($"{handling} in {town.ID}");
        BanditCamp = BanditCamp with { HasPendingReward = false };
        return Task.FromResult(true);
    }

    public Task<bool> CompleteBuildingOrderForFreeAsync(Town town, BuildingOrder order) => Task.FromResult(true);
    public Task<int?> GetAvailableBattlePointsAsync() => Task.FromResult(BattlePoints);
    public Task<CultureOverview> GetCultureOverviewAsync() => Task.FromResult(Culture);
    public Task<CultureOverview> GetCultureStateAsync() => Task.FromResult(Culture);
    public Task<int?> GetCurrentTownIdAsync() => Task.FromResult<int?>(null);
    public Task<int?> GetGoldAsync() => Task.FromResult(Gold);
    public Task ReloadGameAsync() => Task.CompletedTask;
    public Task<CelebrationStartResult> StartAllCelebrationsAsync(CelebrationType type) =>
        Celebrate($"{type} in all towns", type, Culture.StartableCelebrations?.Where(town => town.Value.Contains(type)).Select(town => town.Key) ?? []);
    public Task<CelebrationStartResult> StartCelebrationAsync(Town town, CelebrationType type) => Celebrate($"{type} in {town.ID}", type, [town.ID]);
    public Task<VillageActionResult> UnlockVillageAsync(Village village, Town town) => throw new NotSupportedException();
    public Task UpdateAllTownsResourcesAsync() => Task.CompletedTask;
    public Task UpdateBuildingDataAsync(bool manualRefresh)
    {
        DataRefreshes++;
        return Task.CompletedTask;
    }

    public Task UpdateBuildingsAsync() => Task.CompletedTask;
    public Task UpdateHeroesAsync() => Task.CompletedTask;
    public Task UpdatePlayerTownsAsync() => Task.CompletedTask;
    public Task UpdateVillagesAsync() => Task.CompletedTask;

    public Task<bool> UpgradeBuildingAsync(Town town, Building building, UpgradeType upgradeType)
    {
        Upgrades.Add((town, building.Name, upgradeType));
        return Task.FromResult(!Rejected.Contains(building.Name));
    }

    public Task<VillageActionResult> UpgradeVillageAsync(Village village, Town town) => throw new NotSupportedException();

    /// <summary>
    /// Farming: the loot per resource each town can claim now (a claim takes it) and the next loot time.
    /// </summary>
    public Dictionary<int, int> Loot { get; } = [];
    public DateTime NextLootAt { get; set; } = DateTime.Now;
    public List<string> FarmingCalls { get; } = [];

    public Task UpdateFarmingOverviewAsync() => Record("overview", Task.CompletedTask);
    public Task<Dictionary<int, int>> GetFarmingLoadsAsync(IReadOnlyList<Town> towns, int option) =>
        Record($"loads {string.Join(",", towns.Select(t => t.ID))} option {option}", Task.FromResult(towns.ToDictionary(t => t.ID, t => Loot.GetValueOrDefault(t.ID))));
    public Task<bool> ClaimFarmingLoadsAsync(IReadOnlyList<Town> towns, int option) =>
        Record($"claim {string.Join(",", towns.Select(t => t.ID))} option {option}", Task.FromResult(towns.All(t => Loot.Remove(t.ID))));
    public Task<(int Claimable, DateTime NextLootAt)> GetTownFarmVillagesAsync(Town town, int option) => Task.FromResult((Loot.GetValueOrDefault(town.ID), NextLootAt));
    public Task<VillageActionResult> ClaimVillageAsync(Village village, Town town, int option)
    {
        Loot.Remove(town.ID);
        return Record($"claim village {village.ID} for {town.ID} option {option}", Task.FromResult(new VillageActionResult(null)));
    }

    public Task RefreshMapFarmTownsAsync() => Record("refresh map", Task.CompletedTask);

    private T Record<T>(string call, T result)
    {
        FarmingCalls.Add(call);
        return result;
    }

    /// <summary>
    /// Culture: the overview both culture reads return, battle points and gold; starts succeed, run
    /// for an hour in the overview and are listed in CultureCalls.
    /// </summary>
    public CultureOverview Culture { get; set; } = new();
    public int? BattlePoints { get; set; } = 0;
    public int? Gold { get; set; } = 0;
    public List<string> CultureCalls { get; } = [];

    private Task<CelebrationStartResult> Celebrate(string call, CelebrationType type, IEnumerable<int> townIds)
    {
        CultureCalls.Add(call);
        Culture = new CultureOverview
        {
            RunningCelebrations = [.. Culture.RunningCelebrations, .. townIds.Select(id => new RunningCelebration(id, type, DateTime.Now.AddHours(1)))],
            StartableCelebrations = Culture.StartableCelebrations
        };
        return Task.FromResult(new CelebrationStartResult(null!, []));
    }
}
