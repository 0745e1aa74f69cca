namespace GrepoBot.Models.Abstractions;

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
    Task<bool> CompleteBuildingOrderForFreeAsync(Town town, BuildingOrder order);
    Task<int?> GetAvailableBattlePointsAsync();
    Task<BanditCampState> GetBanditCampAsync();
    Task<CultureOverview> GetCultureOverviewAsync();

    /// <summary>
    /// Builds the overview from each town's own state; StartableCelebrations may stay null.
    /// </summary>
    Task<CultureOverview> GetCultureStateAsync();

    Task<int?> GetCurrentTownIdAsync();
    Task<int?> GetGoldAsync();
    Task<HideState> GetHideAsync(Town town);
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
    Task UpdateHeroesAsync();
    Task UpdatePlayerTownsAsync();
    Task UpdateUnitsAsync();
    Task UpdateVillagesAsync();
    Task<bool> UpgradeBuildingAsync(Town town, Building building, UpgradeType upgradeType);
    Task<VillageActionResult> UpgradeVillageAsync(Village village, Town town);
}
