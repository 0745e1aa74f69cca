namespace GrepoBot.Models.Abstractions;

using System.Collections.Generic;
using System.Threading.Tasks;
using GrepoBot.Models.Bot;

/// <summary>
/// Storage of the current user's templates, scripts and history. Every call works on the user the
/// player is logged in as.
/// </summary>
public interface IDatabaseManager
{
    Task AddBanditCampStagesClearedForTodayAsync(int stagesCleared);
    Task AllotFarmedResourcesAsync(long farmedAmount);
    Task AssignTemplateToTownsAsync(IEnumerable<int> townIds, int templateId);
    Task<bool> DeleteBuildingTemplateAsync(int templateId);
    Task<bool> DeleteCustomScriptAsync(int scriptId);
    Task DeleteIslandNameAsync(int islandId);
    Task<(List<string>, List<int>)> GetBanditCampHistoryAggregatedAsync();
    Task<int> GetBanditCampStagesClearedForTodayAsync();

    /// <summary>
    /// The user's names of the given islands, by island id; islands without one are left out.
    /// </summary>
    Task<Dictionary<int, string>> GetCustomIslandNamesAsync(IEnumerable<int> islandIds);

    /// <summary>
    /// Finds or creates the user for the player's name, server and world and sets the player's
    /// UserID.
    /// </summary>
    Task GetCurrentUser();

    Task<List<CustomScript>> GetEnabledCustomScriptsAsync();
    Task<(List<string>, List<long>)> GetFarmingHistoryAggregatedAsync();
    Task<long> GetTotalFarmedResourcesAsync();
    Task<long> GetFarmedResourcesTodayAsync();
    Task InitializeAsync();
    Task<List<BuildingTemplate>> LoadBuildingTemplatesAsync();
    Task<List<CustomScript>> LoadCustomScriptsAsync();
    Task<Dictionary<int, int>> LoadTownTemplateAssignmentsAsync();
    Task<BuildingTemplate> SaveBuildingTemplateAsync(BuildingTemplate template);
    Task<CustomScript> SaveCustomScriptAsync(CustomScript script);
    Task SaveIslandNameAsync(int islandId, string islandName);
    Task UnassignTemplateFromTownsAsync(IEnumerable<int> townIds);
}
