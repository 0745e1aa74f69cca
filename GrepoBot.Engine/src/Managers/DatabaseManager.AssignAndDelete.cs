using GrepoBot.Models.Abstractions;
using GrepoBot.Dal.Models;
using GrepoBot.Models.Entities;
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
    /// Asynchronously deletes a building template that matches the specified identifier, together with its town assignments.
    /// </summary>
    /// <param name="templateId">The unique identifier of the building template to delete.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains <see langword="true"/> if the
    /// template was successfully deleted; otherwise, <see langword="false"/> if no matching template was found.</returns>
    public async Task<bool> DeleteBuildingTemplateAsync(int templateId)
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
