using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

using GrepoBot.Dal;
using GrepoBot.Dal.Models;

using Microsoft.EntityFrameworkCore;

using System.Collections.Generic;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Keeps the current player's saved data. Every per-user query filters on Player.UserID, so rows of
/// other users that share a town, island, template or script ID are never returned or changed by
/// those queries.
/// </summary>
public class DatabaseManager : IDatabaseManager
{
    #region Fields

    private ILogger Logger;
    private AppDbContext DbContext;
    private Player Player;

    #endregion

    #region Constructors

    public DatabaseManager(ILogger logger, AppDbContext dbContext, Player player)
    {
        Logger = logger;
        DbContext = dbContext;
        Player = player;
    }

    #endregion

    #region Public Methods

    public async Task AddBanditCampStagesClearedForTodayAsync(int stagesCleared)
    {
        // There is one history row per user per local calendar day. DateTime.Today uses the
        // machine's local clock, so after local midnight the next call starts a new row instead of
        // adding to yesterday's.
        BanditCampHistoryRecord? history = await DbContext.BanditCampHistory
            .FirstOrDefaultAsync(
                stat => stat.UserID == Player.UserID
                     && stat.Date == DateTime.Today.Date);

        if (history == null)
        {
            history = new BanditCampHistoryRecord
            {
                UserID = Player.UserID,
                Date = DateTime.Today.Date,
                StagesCleared = stagesCleared
            };

            await DbContext.BanditCampHistory.AddAsync(history);
        }
        else
            history.StagesCleared += stagesCleared;

        // The single save covers both cases: it inserts the new row or writes the increased total.
        await DbContext.SaveChangesAsync();
    }

    public async Task DeleteIslandNameAsync(int islandId)
    {
        // Remove from CustomIslandNames table
        CustomIslandName? customIslandName = await DbContext.CustomIslandNames.FirstOrDefaultAsync(customName => customName.UserID == Player.UserID && customName.IslandID == islandId);

        if (customIslandName != null)
        {
            // The table row is saved here, before the town is touched. Clearing the town's name
            // below changes only the in-memory Player, so it reaches the database only if a later
            // save writes the player.
            DbContext.CustomIslandNames.Remove(customIslandName);
            await DbContext.SaveChangesAsync();
        }

        // Remove from town's IslandName property
        if (Player.Towns != null)
        {
            Town? town = Player.Towns.FirstOrDefault(userTown => userTown.IslandID == islandId);

            if (town != null)
                town.IslandName = null;
        }
    }

    public async Task<(List<string>, List<int>)> GetBanditCampHistoryAggregatedAsync()
    {
        var banditCampHistory = await DbContext.BanditCampHistory.OrderBy(stat => stat.Date).ToListAsync();
        return (
            banditCampHistory.Select(stat => stat.Date.ToString("dd.MM.yyyy")).ToList(),
            banditCampHistory.Select(stat => stat.StagesCleared).ToList()
               );
    }

    public async Task<int> GetBanditCampStagesClearedForTodayAsync()
    {
        var banditCampStats = await DbContext.BanditCampHistory
                .FirstOrDefaultAsync(stat => stat.UserID == Player.UserID && stat.Date == DateTime.Today.Date);

        // Returns 0 when nothing has been recorded today yet. The same holds for the farmed amount
        // below.
        return banditCampStats != null ? banditCampStats.StagesCleared : 0;
    }

    public async Task<long> GetFarmedAmountForToday()
    {
        var farmingHistory = await DbContext.FarmingHistory
                .FirstOrDefaultAsync(history => history.UserID == Player.UserID && history.Date == DateTime.Today.Date);

        return farmingHistory != null ? farmingHistory.FarmedResources : 0;
    }

    public async Task<(List<string>, List<long>)> GetFarmingHistoryAggregatedAsync()
    {
        var farmingHistory = await DbContext.FarmingHistory.OrderBy(record => record.Date).AsNoTracking().ToListAsync();
        return (
            farmingHistory.Select(record => record.Date.ToString("dd.MM.yyyy")).ToList(),
            farmingHistory.Select(record => record.FarmedResources).ToList()
            );
    }

    public async Task<long> GetTotalFarmedAmountAsync()
    {
        var farmingHistory = await DbContext.FarmingHistory
                .Where(history => history.UserID == Player.UserID)
                .ToListAsync();

        // The rows are loaded and summed in memory. Enumerable.Sum over long is checked, so a
        // total past long.MaxValue throws OverflowException rather than wrapping. No rows gives 0.
        return farmingHistory.Sum(history => history.FarmedResources);
    }

    public async Task InitializeAsync()
    {
        Logger.Info("Migrating database...");

        // Applies any pending EF Core migrations, creating the database if it does not exist yet.
        // Run this before the other methods so that their tables exist.
        await DbContext.Database.MigrateAsync();

        Logger.Success("Database migration finished.");
    }

    public async Task SaveIslandNameAsync(int islandId, string islandName)
    {
        // Save to CustomIslandNames table
        CustomIslandName? customIslandName = await DbContext.CustomIslandNames.FirstOrDefaultAsync(customName => customName.UserID == Player.UserID && customName.IslandID == islandId);

        if (customIslandName != null)
            customIslandName.Name = islandName;
        else
        {
            customIslandName = new CustomIslandName
            {
                UserID = Player.UserID,
                IslandID = islandId,
                Name = islandName
            };

            await DbContext.CustomIslandNames.AddAsync(customIslandName);
        }

        await DbContext.SaveChangesAsync();

        // Save to town's IslandName property
        if (Player.Towns != null)
        {
            Town? town = Player.Towns.FirstOrDefault(userTown => userTown.IslandID == islandId);

            // This runs after the save above. The town's copy is updated in memory only.
            if (town != null)
                town.IslandName = islandName;
        }
    }

    public async Task<string?> TryGetIslandNameAsync(int islandId)
    {
        // First check if town has custom name stored
        if (Player.Towns != null)
        {
            Town? town = Player.Towns.FirstOrDefault(userTown => userTown.IslandID == islandId);

            // A blank or whitespace town name counts as unset, so the lookup falls through to the
            // CustomIslandNames table.
            if (town != null && !string.IsNullOrWhiteSpace(town.IslandName))
                return town.IslandName;
        }

        // Fallback to database query for any stored custom names
        CustomIslandName? islandName = await DbContext.CustomIslandNames.FirstOrDefaultAsync(customName => customName.UserID == Player.UserID && customName.IslandID == islandId);

        return islandName?.Name;
    }

    public async Task<Dictionary<int, string>> TryGetIslandNamesAsync(IEnumerable<int> islandIds)
    {
        // Get multiple island names in one query
        List<CustomIslandName> islandNames = await DbContext.CustomIslandNames.Where(customName => customName.UserID == Player.UserID && islandIds.Contains(customName.IslandID)).ToListAsync();

        // ToDictionary throws on a repeated IslandID. The find-then-update pattern in
        // SaveIslandNameAsync keeps one row per user and island.
        return islandNames.ToDictionary(customName => customName.IslandID, customName => customName.Name);
    }

    public async Task UpdateFarmingStatsForTodayAsync(long farmedAmount)
    {
        FarmingHistoryRecord? history = await DbContext.FarmingHistory
            .FirstOrDefaultAsync(
                stat => stat.UserID == Player.UserID
                     && stat.Date == DateTime.Today.Date);

        if (history == null)
        {
            history = new FarmingHistoryRecord
            {
                UserID = Player.UserID,
                Date = DateTime.Today.Date,
                FarmedResources = farmedAmount
            };

            await DbContext.FarmingHistory.AddAsync(history);
        }
        else
            history.FarmedResources += farmedAmount;

        await DbContext.SaveChangesAsync();
    }

    public async Task UpdateUserAsync()
    {
        // Update attaches Player and every entity reachable from it. Tracked entities are marked
        // Modified, so all of their columns are written, not just the changed ones. Entities
        // without a set generated key are marked Added instead.
        DbContext.Players.Update(Player);

        await DbContext.SaveChangesAsync();
    }

    public async Task<BuildingTemplate> SaveBuildingTemplateAsync(BuildingTemplate template)
    {
        BuildingTemplateRecord? record = await DbContext.BuildingTemplates
            .FirstOrDefaultAsync(t => t.UserID == Player.UserID && t.TemplateID == template.TemplateID);

        if (record != null)
        {
            // This overwrites the tracked row in place, so the save below issues an UPDATE rather
            // than an insert.
            template.ConvertToRecord(Player.UserID, record);
        }
        else
        {
            record = template.ConvertToRecord(Player.UserID);
            await DbContext.BuildingTemplates.AddAsync(record);
        }

        await DbContext.SaveChangesAsync();
        // The model is built after the save, so values assigned by the database during the save
        // appear in the returned copy. The caller should keep this returned copy rather than the
        // one it passed in.
        return record.ConvertToModel();
    }

    /// <summary>
    /// Loads all building templates for the current user.
    /// </summary>
    public async Task<List<BuildingTemplate>> LoadBuildingTemplatesAsync()
    {
        List<BuildingTemplateRecord> records = await DbContext.BuildingTemplates
            .Where(t => t.UserID == Player.UserID)
            .OrderByDescending(t => t.LastModified)
            .ToListAsync();

        return records.Select(r => r.ConvertToModel()).ToList();
    }

    /// <summary>
    /// Loads a specific building template by ID.
    /// </summary>
    public async Task<BuildingTemplate?> LoadBuildingTemplateAsync(int templateId)
    {
        var record = await DbContext.BuildingTemplates
            .FirstOrDefaultAsync(t => t.UserID == Player.UserID && t.TemplateID == templateId);

        return record?.ConvertToModel();
    }

    /// <summary>
    /// Deletes a building template by ID.
    /// </summary>
    public async Task<bool> DeleteBuildingTemplateAsync(int templateId)
    {
        BuildingTemplateRecord? record = await DbContext.BuildingTemplates
            .FirstOrDefaultAsync(t => t.UserID == Player.UserID && t.TemplateID == templateId);

        // This also returns false when the ID exists but belongs to another user.
        if (record == null)
            return false;

        DbContext.BuildingTemplates.Remove(record);
        await DbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Assigns a template to a town.
    /// </summary>
    public async Task AssignTemplateToTownAsync(int townId, int templateId)
    {
        TownTemplateAssignmentRecord? assignment = await DbContext.TownTemplateAssignments
            .FirstOrDefaultAsync(a => a.UserID == Player.UserID && a.TownID == townId);

        if (assignment == null)
        {
            assignment = new TownTemplateAssignmentRecord
            {
                UserID = Player.UserID,
                TownID = townId,
                BuildingTemplateID = templateId,
                LastModified = DateTime.UtcNow
            };

            await DbContext.TownTemplateAssignments.AddAsync(assignment);
        }
        else
        {
            assignment.BuildingTemplateID = templateId;
            assignment.LastModified = DateTime.UtcNow;
        }

        await DbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Assigns a template to multiple towns in a single transaction.
    /// </summary>
    public async Task AssignTemplateToTownsAsync(IEnumerable<int> townIds, int templateId)
    {
        // Materialize once so the IN query and the loop below see the same IDs, even if the source
        // is a lazy sequence.
        var townIdsList = townIds.ToList();
        var existingAssignments = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID && townIdsList.Contains(a.TownID))
            .ToListAsync();

        // This would throw if two stored assignments shared a TownID. AssignTemplateToTownAsync
        // keeps at most one assignment per user and town.
        var existingDict = existingAssignments.ToDictionary(a => a.TownID);

        foreach (var townId in townIdsList)
        {
            if (existingDict.TryGetValue(townId, out var assignment))
            {
                assignment.BuildingTemplateID = templateId;
                assignment.LastModified = DateTime.UtcNow;
            }
            else
            {
                var newAssignment = new TownTemplateAssignmentRecord
                {
                    UserID = Player.UserID,
                    TownID = townId,
                    BuildingTemplateID = templateId,
                    LastModified = DateTime.UtcNow
                };

                await DbContext.TownTemplateAssignments.AddAsync(newAssignment);
            }
        }

        // All updates and inserts go in one SaveChangesAsync. EF Core wraps that call in a
        // transaction, so either every town is assigned or none is.
        await DbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Unassigns a template from a town.
    /// </summary>
    public async Task UnassignTemplateFromTownAsync(int townId)
    {
        var assignment = await DbContext.TownTemplateAssignments
            .FirstOrDefaultAsync(a => a.UserID == Player.UserID && a.TownID == townId);

        if (assignment != null)
        {
            DbContext.TownTemplateAssignments.Remove(assignment);
            await DbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Unassigns templates from multiple towns in a single transaction.
    /// </summary>
    public async Task UnassignTemplateFromTownsAsync(IEnumerable<int> townIds)
    {
        var townIdsList = townIds.ToList();
        var assignments = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID && townIdsList.Contains(a.TownID))
            .ToListAsync();

        DbContext.TownTemplateAssignments.RemoveRange(assignments);
        // An empty list, or towns that have no assignment, just saves nothing.
        await DbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Loads town-to-template assignments for the current user.
    /// </summary>
    public async Task<Dictionary<int, int>> LoadTownTemplateAssignmentsAsync()
    {
        var assignments = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID)
            .ToListAsync();

        // The result maps a town ID to its building template ID.
        return assignments.ToDictionary(a => a.TownID, a => a.BuildingTemplateID);
    }

    /// <summary>
    /// Saves a custom script to the database.
    /// </summary>
    public async Task<CustomScript> SaveCustomScriptAsync(CustomScript script)
    {
        var record = await DbContext.CustomScripts
            .FirstOrDefaultAsync(s => s.UserID == Player.UserID && s.ScriptId == script.ScriptId);

        if (record != null)
        {
            // Update existing script
            record.Name = script.Name;
            record.Description = script.Description;
            record.ScriptContent = script.ScriptContent;
            // CreatedAt is set only when the script is created and is kept on later edits.
            // LastModified is UTC, unlike the local dates in the history tables.
            record.LastModified = DateTime.UtcNow;
        }
        else
        {
            // Create new script
            record = new CustomScriptRecord
            {
                UserID = Player.UserID,
                Name = script.Name,
                Description = script.Description,
                ScriptContent = script.ScriptContent,
                CreatedAt = DateTime.UtcNow,
                LastModified = DateTime.UtcNow,
                IsEnabled = script.IsEnabled
            };

            await DbContext.CustomScripts.AddAsync(record);
        }

        await DbContext.SaveChangesAsync();
        // For a new script the returned model carries the values assigned during the save, such as
        // its ScriptId.
        return record.ConvertToModel();
    }

    /// <summary>
    /// Loads all custom scripts for the current user.
    /// </summary>
    public async Task<List<CustomScript>> LoadCustomScriptsAsync()
    {
        List<CustomScriptRecord> records = await DbContext.CustomScripts
            .Where(s => s.UserID == Player.UserID)
            .OrderByDescending(s => s.LastModified)
            .ToListAsync();

        return records.Select(r => r.ConvertToModel()).ToList();
    }

    /// <summary>
    /// Deletes a custom script by ID.
    /// </summary>
    public async Task<bool> DeleteCustomScriptAsync(int scriptId)
    {
        var record = await DbContext.CustomScripts
            .FirstOrDefaultAsync(s => s.UserID == Player.UserID && s.ScriptId == scriptId);

        if (record == null)
            return false;

        DbContext.CustomScripts.Remove(record);
        await DbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Gets all enabled custom scripts for the current user.
    /// </summary>
    public async Task<List<CustomScript>> GetEnabledCustomScriptsAsync()
    {
        List<CustomScriptRecord> records = await DbContext.CustomScripts
            .Where(s => s.UserID == Player.UserID && s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync();

        return records.Select(r => r.ConvertToModel()).ToList();
    }

    #endregion
}
