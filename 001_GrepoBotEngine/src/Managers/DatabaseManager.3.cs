using GrepoBot.Dal;
using GrepoBot.Dal.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Bot;
using Microsoft.EntityFrameworkCore;

namespace GrepoBot.Engine.Managers;

public partial class DatabaseManager : IDatabaseManager
{
    #region World History Queries

    /// <summary>
    /// Reads a StagesCleared value from this player's records whose date falls on today's local
    /// calendar day.
    /// </summary>
    public async Task<int> GetMaxBanditCampStageClearedTodayAsync()
    {
        int? maxStage = await DbContext.BanditCampHistory
            .Where(record => 
                record.UserID == Player.UserID &&
                record.Date.Date == DateTime.Today.Date)
            .Select(record => record.StagesCleared)
            .FirstOrDefaultAsync();

        return maxStage.Value;
    }

    #endregion

    #region BanditCampHistory Methods

    /// <summary>
    /// Gets all previously attempted bandit camp IDs and stages cleared
    /// </summary>
    public async Task<(List<string> AllAttemptedCampIds, List<int> AllStagesCleared)> GetBanditCampHistoryAsync()
    {
        // Ordering by date keeps both returned lists oldest first, so index i in each describes
        // the same record.
        var allHistory = await DbContext.BanditCampHistory
            .Where(record => record.UserID == Player.UserID)
            .OrderBy(record => record.Date)
            .AsNoTracking()
            .ToListAsync();

        // Both lists are empty when the player has no history.
        var allAttempted = allHistory.Select(record => record.CampID).ToList();
        var allStages = allHistory.Select(record => record.StagesCleared).ToList();
        return (allAttempted, allStages);
    }

    #endregion

    #region Custom Script Methods

    public async Task<List<CustomScript>> GetEnabledCustomScriptsAsync()
    {
        // Rows are copied into new CustomScript objects, so the context does not need to track
        // them.
        var scripts = await DbContext.CustomScripts
            .Where(s => s.UserID == Player.UserID && s.Enabled)
            .AsNoTracking()
            .ToListAsync();

        return scripts.Select(s => new CustomScript
        {
            ID = s.ID,
            Name = s.Name,
            Script = s.Script,
            Enabled = s.Enabled,
            MinLevel = s.MinLevel
        }).ToList();
    }

    public async Task<bool> DeleteCustomScriptAsync(int scriptId)
    {
        // Matching on UserID too means another player's script ID returns false instead of being
        // deleted.
        var script = await DbContext.CustomScripts.FirstOrDefaultAsync(s => s.ID == scriptId && s.UserID == Player.UserID);
        if (script == null) return false;

        DbContext.CustomScripts.Remove(script);
        // This also commits any other pending changes on the shared context.
        await DbContext.SaveChangesAsync();
        return true;
    }

    #endregion

    #region Custom Island Name Methods

    public async Task DeleteCustomIslandNameAsync(int islandId)
    {
        var record = await DbContext.CustomIslandNames
            .FirstOrDefaultAsync(c => c.UserID == Player.UserID && c.IslandID == islandId);

        // A missing name is not an error; nothing is saved and the caller is not told.
        if (record != null)
        {
            DbContext.CustomIslandNames.Remove(record);
            await DbContext.SaveChangesAsync();
        }
    }

    #endregion
}
