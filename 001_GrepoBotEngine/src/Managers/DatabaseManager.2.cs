using GrepoBot.Models.Abstractions;
using GrepoBot.Dal.Models;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Mapping;
using GrepoBot.Dal;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace GrepoBot.Engine.Managers;

public partial class DatabaseManager : IDatabaseManager
{
    /// <summary>
    /// Asynchronously assigns a building template to a specified town.
    /// </summary>
    /// <param name="townId">The unique identifier of the town to which the template assignment should be made.</param>
    /// <param name="templateId">The unique identifier of the building template to assign to the town.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task AssignTemplateToTown(int townId, int templateId)
    {
        // Looks up by player and town, so a town that already has an assignment is updated rather
        // than given a second one.
        TownTemplateAssignmentRecord? existing = await DbContext.TownTemplateAssignments
            .FirstOrDefaultAsync(a => a.UserID == Player.UserID && a.TownID == townId);
        if (existing == null)
            await DbContext.TownTemplateAssignments.AddAsync(
                new TownTemplateAssignmentRecord { UserID = Player.UserID, TownID = townId, BuildingTemplateID = templateId });
        else
            existing.BuildingTemplateID = templateId;

        // Saves whichever branch ran, either the added record or the changed tracked record.
        await DbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Applies the specified building template to multiple towns by assigning the template to each town identified in
    /// the provided collection.
    /// </summary>
    /// <remarks>
    /// Towns that already have an assignment are updated in place instead of receiving a second one. All changes are
    /// persisted in a single batch operation for efficiency.
    /// </remarks>
    /// <param name="townIds">A collection of town identifiers to which the template should be assigned. Cannot be null.</param>
    /// <param name="templateId">The identifier of the building template to assign to each town in townIds.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task AssignTemplateToTowns(IEnumerable<int> townIds, int templateId)
    {
        // Materialized once so the query and the insert loop see the same ids, and the list can be
        // used in the query's Contains filter.
        List<int> townIdsList = [.. townIds];
        // Empty input returns before any query or write, so nothing is saved.
        if (townIdsList.Count == 0) return;

        // Load all existing assignments in one query
        List<TownTemplateAssignmentRecord> existing = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID && townIdsList.Contains(a.TownID))
            .ToListAsync();

        // Update existing ones in memory
        HashSet<int> existingTownIds = [];
        foreach (TownTemplateAssignmentRecord record in existing)
        {
            // Records from the query are tracked, so this change is saved without an explicit
            // Update call.
            record.BuildingTemplateID = templateId;
            existingTownIds.Add(record.TownID);
        }

        // Insert only new ones
        List<TownTemplateAssignmentRecord> newRecords = [];
        // For example, with town ids 3, 5 and 8, where only 5 already has an assignment, 5 is
        // updated in place and 3 and 8 get new records.
        foreach (int townId in townIdsList)
        {
            if (!existingTownIds.Contains(townId))
                newRecords.Add(new TownTemplateAssignmentRecord
                {
                    UserID            = Player.UserID,
                    TownID            = townId,
                    BuildingTemplateID = templateId
                });
        }

        if (newRecords.Count > 0)
            await DbContext.TownTemplateAssignments.AddRangeAsync(newRecords);

        // A single SaveChangesAsync commits the updates and inserts together, so they succeed or
        // fail as one.
        await DbContext.SaveChangesAsync(); // single batch write
    }

    /// <summary>
    /// Asynchronously deletes a building template that matches the specified identifier, together with its town assignments.
    /// </summary>
    /// <param name="templateId">The unique identifier of the building template to delete.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains <see langword="true"/> if the
    /// template was successfully deleted; otherwise, <see langword="false"/> if no matching template was found.</returns>
    public async Task<bool> DeleteTemplateAsync(int templateId)
    {
        BuildingTemplateRecord? template = await DbContext.BuildingTemplates
            .FirstOrDefaultAsync(bt => bt.ID == templateId && bt.UserID == Player.UserID);

        // A missing template, or one owned by another player, returns false and deletes nothing.
        if (template is null) return false;

        List<TownTemplateAssignmentRecord>? assignments = await DbContext.TownTemplateAssignments
            .Where(a => a.UserID == Player.UserID && a.BuildingTemplateID == templateId)
            .ToListAsync();


        // Assignments and template are removed in the same SaveChangesAsync, so both are deleted
        // or neither is.
        DbContext.TownTemplateAssignments.RemoveRange(assignments);
        DbContext.BuildingTemplates.Remove(template);

        await DbContext.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Asynchronously deletes a custom script record matching the specified script ID and user ID from the database.
    /// </summary>
    /// <remarks>The method performs the deletion asynchronously and persists changes immediately.</remarks>
    /// <param name="scriptId">The unique identifier of the custom script to delete. Must correspond to an existing script record associated with
    /// the current user.</param>
    /// <returns>A task that represents the asynchronous operation. The task result is <see langword="true"/> if the script was
    /// found and deleted; otherwise, <see langword="false"/>.</returns>
    public async Task<bool> DeleteCustomScriptAsync(int scriptId)
    {
        CustomScriptRecord? record = await DbContext.CustomScripts
            .FirstOrDefaultAsync(s => s.ID == scriptId && s.UserID == Player.UserID);
        // A missing script, or one owned by another player, returns false without a write.
        if (record == null) return false;
        DbContext.CustomScripts.Remove(record);
        await DbContext.SaveChangesAsync();
        return true;
    }
}
