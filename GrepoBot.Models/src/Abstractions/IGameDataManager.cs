namespace GrepoBot.Models.Abstractions;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GrepoBot.Models.Bot;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

/// <summary>
/// The bot's only way to the game: reads game data into the player's entities and sends actions.
/// </summary>
public interface IGameDataManager
{
    Player Player { get; }

    Task<BanditCampAttackResult> AttackBanditCampAsync(Town town, IReadOnlyDictionary<UnitType, int> units);
    Task<bool> ClaimBanditCampRewardAsync(Town town, BanditCampRewardHandling handling);

    /// <summary>
    /// Claims with the captain for the towns at once; the towns' new state is applied.
    /// </summary>
    Task<bool> ClaimFarmingLoadsAsync(IReadOnlyList<Town> towns, int option);

    Task<VillageActionResult> ClaimVillageAsync(Village village, Town town, int option);
    Task<bool> CompleteBuildingOrderForFreeAsync(Town town, BuildingOrder order);
    Task<int?> GetAvailableBattlePointsAsync();
    Task<BanditCampState> GetBanditCampAsync();
    Task<CultureOverview> GetCultureOverviewAsync();

    /// <summary>
    /// Builds the overview from each town's own state; StartableCelebrations may stay null.
    /// </summary>
    Task<CultureOverview> GetCultureStateAsync();

    Task<int?> GetCurrentTownIdAsync();

    /// <summary>
    /// The loot per resource each town can claim now (captain), by town id.
    /// </summary>
    Task<Dictionary<int, int>> GetFarmingLoadsAsync(IReadOnlyList<Town> towns, int option);

    Task<int?> GetGoldAsync();
    Task<HideState> GetHideAsync(Town town);

    /// <summary>
    /// The loot per resource the town can claim now and when the first of its island's villages can be looted.
    /// </summary>
    Task<(int Claimable, DateTime NextLootAt)> GetTownFarmVillagesAsync(Town town, int option);

    /// <summary>
    /// Redraws the map's farm villages and their loot timers on the game page.
    /// </summary>
    Task RefreshMapFarmTownsAsync();

    Task ReloadGameAsync();
    Task<CelebrationStartResult> StartAllCelebrationsAsync(CelebrationType type);
    Task<CelebrationStartResult> StartCelebrationAsync(Town town, CelebrationType type);
    Task<bool> StoreSilverInHideAsync(Town town, int amount);
    Task<VillageActionResult> UnlockVillageAsync(Village village, Town town);
    Task UpdateAllTownsResourcesAsync();

    /// <summary>
    /// True when the user asked for the refresh, false for the manager's own one.
    /// </summary>
    Task UpdateBuildingDataAsync(bool manualRefresh);

    Task UpdateBuildingOrdersAsync();
    Task UpdateBuildingsAsync();

    /// <summary>
    /// Reads every town's resources, storage and free population through the captain's overview.
    /// </summary>
    Task UpdateFarmingOverviewAsync();

    Task UpdateHeroesAsync();
    Task UpdatePlayerTownsAsync();
    Task UpdateUnitsAsync();
    Task UpdateVillagesAsync();
    Task<bool> UpgradeBuildingAsync(Town town, Building building, UpgradeType upgradeType);
    Task<VillageActionResult> UpgradeVillageAsync(Village village, Town town);
}
