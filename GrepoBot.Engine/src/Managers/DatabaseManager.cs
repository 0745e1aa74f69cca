/*
 * Stores and reads per-user bot data through an Entity Framework Core context: daily bandit camp
 * stage counts, farming history, custom island names, town-to-template assignments and enabled
 * custom scripts. Every query filters on Player.UserID, so the injected Player must hold the right
 * user before any method runs. InitializeAsync applies pending migrations and so must finish
 * before the other methods touch the tables. The island name methods write the table first and
 * then copy the change onto the matching in-memory town's island. Each method commits its writes
 * with one SaveChangesAsync call.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

using GrepoBot.Dal;
using GrepoBot.Engine.Utils;
using GrepoBot.Dal.Models;

using Microsoft.EntityFrameworkCore;

using System.Collections.Generic;

namespace GrepoBot.Engine.Managers;

public partial class DatabaseManager : IDatabaseManager
{
    #region Fields

    private ILogger Logger;
    private AppDbContext DbContext;
    /// <summary>
    /// Supplies the UserID for every query filter and the towns whose islands are renamed in
    /// memory; UpdateUserAsync writes this object back.
    /// </summary>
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

    /// <summary>
    /// Adds to today's count instead of replacing it: with 3 stored and stagesCleared 2 the row
    /// ends at 5, and with no row yet a new row starts at 2. "Today" is the local date from
    /// DateTime.Today.
    /// </summary>
    public async Task AddBanditCampStagesClearedForTodayAsync(int stagesCleared)
    {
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

        // One save covers both the new-row case and the increment case.
        await DbContext.SaveChangesAsync();
    }

    public async Task DeleteIslandNameAsync(int islandId)
    {
        // Remove from CustomIslandNames table
        CustomIslandName? customIslandName = await DbContext.CustomIslandNames.FirstOrDefaultAsync(customName => customName.UserID == Player.UserID && customName.IslandID == islandId);

        if (customIslandName != null)
        {
            // The table row is saved here, before the island is touched. Resetting the island's
            // name below changes only the in-memory Player.
            DbContext.CustomIslandNames.Remove(customIslandName);
            await DbContext.SaveChangesAsync();
        }

        // Reset the name of the island in memory
        if (Player.Towns != null)
        {
            // Only the first of the player's towns on that island is used.
            Town? town = Player.Towns.Items.FirstOrDefault(userTown => userTown.Island.ID == islandId);

            if (town != null)
                town.Island.UpdateCustomName(string.Empty);
        }
    }

    /// <summary>
    /// Returns two parallel lists in ascending date order, so index i of the labels matches index i
    /// of the counts. Labels use two-digit day and month, then a four-digit year, separated by
    /// dots.
    /// </summary>
    public async Task<(List<string>, List<int>)> GetBanditCampHistoryAggregatedAsync()
    {
        var banditCampHistory = await DbContext.BanditCampHistory.Where(stat => stat.UserID == Player.UserID).OrderBy(stat => stat.Date).ToListAsync();
        return (
            banditCampHistory.Select(stat => stat.Date.ToString("dd.MM.yyyy")).ToList(),
            banditCampHistory.Select(stat => stat.StagesCleared).ToList()
               );
    }

    /// <summary>
    /// Reads the same user-and-date row that AddBanditCampStagesClearedForTodayAsync creates or
    /// increments.
    /// </summary>
    public async Task<int> GetBanditCampStagesClearedForTodayAsync()
    {
        var banditCampStats = await DbContext.BanditCampHistory
                .FirstOrDefaultAsync(stat => stat.UserID == Player.UserID && stat.Date == DateTime.Today.Date);

        // Returns 0 when nothing has been recorded today yet.
        return banditCampStats != null ? banditCampStats.StagesCleared : 0;
    }

    public async Task<(List<string>, List<long>)> GetFarmingHistoryAggregatedAsync()
    {
        // Same shape as the bandit camp history, but loaded with AsNoTracking because these rows
        // are only read.
        var farmingHistory = await DbContext.FarmingHistory.Where(record => record.UserID == Player.UserID).OrderBy(record => record.Date).AsNoTracking().ToListAsync();
        return (
            farmingHistory.Select(record => record.Date.ToString("dd.MM.yyyy")).ToList(),
            farmingHistory.Select(record => record.FarmedResources).ToList()
            );
    }

    public async Task InitializeAsync()
    {
        Logger.Info("Migrating database...");

        // Applies any migrations not yet applied to the database.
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

        // Show the name on the island in memory
        if (Player.Towns != null)
        {
            // Runs after the save, so the in-memory name only changes once the database write has
            // succeeded.
            Town? town = Player.Towns.Items.FirstOrDefault(userTown => userTown.Island.ID == islandId);

            // This runs after the save above. The island is updated in memory only.
            if (town != null)
                town.Island.UpdateCustomName(islandName);
        }
    }

    public async Task UpdateUserAsync()
    {
        // Update marks the Player and the entities reachable from it as modified, or as added
        // where no key is set, so the save writes the whole object rather than only the changed
        // columns.
        DbContext.Players.Update(Player);

        await DbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Assigns a template to multiple towns in a single transaction.
    /// </summary>
    public async Task AssignTemplateToTownsAsync(IEnumerable<int> townIds, int templateId)
    {
        // Materialised once so that Contains in the query gets a concrete list and townIds is
        // enumerated only once.
        var townIdsList = townIds.ToList();
        var existingAssignments = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID && townIdsList.Contains(a.TownID))
            .ToListAsync();

        // This would throw if two stored assignments shared a TownID. AssignTemplateToTown keeps
        // at most one assignment per user and town.
        var existingDict = existingAssignments.ToDictionary(a => a.TownID);

        foreach (var townId in townIdsList)
        {
            // Towns that already have an assignment are switched to the new template in place; the
            // rest get a new row, all committed by the single save below.
            if (existingDict.TryGetValue(townId, out var assignment))
            {
                assignment.BuildingTemplateID = templateId;
            }
            else
            {
                var newAssignment = new TownTemplateAssignmentRecord
                {
                    UserID = Player.UserID,
                    TownID = townId,
                    BuildingTemplateID = templateId
                };

                await DbContext.TownTemplateAssignments.AddAsync(newAssignment);
            }
        }

        await DbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Unassigns a template from a town.
    /// </summary>
    public async Task UnassignTemplateFromTownAsync(int townId)
    {
        // Does nothing, not even a save, when the town has no assignment.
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
        // Towns without an assignment are simply absent from the result; an empty list makes
        // RemoveRange and the save do nothing.
        var assignments = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID && townIdsList.Contains(a.TownID))
            .ToListAsync();

        DbContext.TownTemplateAssignments.RemoveRange(assignments);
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

        // Maps town ID to template ID; a town without an assignment has no key.
        return assignments.ToDictionary(a => a.TownID, a => a.BuildingTemplateID);
    }

    /// <summary>
    /// Gets all enabled custom scripts for the current user.
    /// </summary>
    public async Task<List<CustomScript>> GetEnabledCustomScriptsAsync()
    {
        // Sorted by name so callers receive the scripts in a stable alphabetical order.
        List<CustomScriptRecord> records = await DbContext.CustomScripts
            .Where(s => s.UserID == Player.UserID && s.Enabled)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // Each stored record is converted into the CustomScript model before it is returned.
        return records.Select(r => r.ConvertToCustomScript()).ToList();
    }

    #endregion
}
