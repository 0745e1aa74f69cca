/*
 * Read-only queries for the current player's data, each scoped by Player.UserID on DbContext:
 * farming totals, building templates and custom scripts. Template and script rows are read with
 * AsNoTracking and converted to bot models; a template that fails conversion is logged and skipped
 * or returned as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GrepoBot.Dal;
using GrepoBot.Dal.Models;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using Microsoft.EntityFrameworkCore;
using ILogger = GrepoBot.Engine.Interfaces.ILogger;

namespace GrepoBot.Engine.Managers;

public partial class DatabaseManager : IDatabaseManager
{
    /// <summary>
    /// Takes one matching row's FarmedResources rather than a sum, so if several rows share today's
    /// date, which one wins is unspecified. No row yields 0.
    /// </summary>
    public async Task<long> GetFarmedResourcesTodayAsync()
    {
        return await DbContext
            .FarmingHistory
            .Where(record => record.UserID == Player.UserID && record.Date.Date == DateTime.Today.Date)
            .Select(record => record.FarmedResources)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// SumAsync over all of the player's rows, giving 0 when there are none.
    /// </summary>
    public async Task<long> GetTotalFarmedResourcesAsync()
    {
        return await DbContext
            .FarmingHistory
            .Where(record => record.UserID == Player.UserID)
            .SumAsync(record => record.FarmedResources);
    }

    public async Task<BuildingTemplate?> LoadBuildingTemplateAsync(int templateId)
    {
        //Query from context
        var template = await DbContext.BuildingTemplates
            .AsNoTracking()
            .FirstOrDefaultAsync(bt => bt.ID == templateId && bt.UserID == Player.UserID);
            
        // Null covers both a missing ID and an ID owned by another user.
        if (template == null)
            return null;
            
        try
        {
            return template.ConvertToTemplate();
        }
        catch (Exception ex)
        {
            // A failed conversion also returns null, so callers cannot tell a broken template from
            // a missing one.
            Logger.Error($"Failed to load building template with ID {templateId}.", ex);
            return null;
        }
    }
    
    public async Task<List<BuildingTemplate>> LoadBuildingTemplatesAsync()
    {
        // Запрос через context
        var templates = await DbContext.BuildingTemplates
            .Where(bt => bt.UserID == Player.UserID)
            .OrderBy(bt => bt.Name)
            .AsNoTracking()
            .ToListAsync();

        var result = new List<BuildingTemplate>();
        foreach (var template in templates)
        {
            // The try is inside the loop, so one bad template is dropped while the rest are still
            // returned in name order.
            try
            {
                result.Add(template.ConvertToTemplate());
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to load building template with ID {template.ID}.", ex);
            }
        }

        return result;
    }
    
    public async Task<List<CustomScript>> LoadCustomScriptsAsync()
    {
        // Запрос через context
        var records = await DbContext.CustomScripts
            .Where(s => s.UserID == Player.UserID)
            .OrderByDescending(s => s.AddedAt)
            .AsNoTracking()
            .ToListAsync();

        // Scripts are newest first by AddedAt, and any conversion exception propagates to the
        // caller.
        return records.Select(s => s.ConvertToCustomScript()).ToList();
    }
}
