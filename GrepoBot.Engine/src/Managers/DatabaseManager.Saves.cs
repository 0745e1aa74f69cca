/*
 * Inserts or updates a user's building templates and custom scripts through the EF Core context,
 * with every lookup and new row scoped to Player.UserID. Each method updates the matching row when
 * the object's ID is positive and owned by the current player. Otherwise it inserts a new row and
 * writes the new key back onto the passed object, which it then returns.
 */
using GrepoBot.Dal;
using GrepoBot.Dal.Models;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace GrepoBot.Engine.Managers
{
    public partial class DatabaseManager : IDatabaseManager
    {
        public async Task<BuildingTemplate> SaveBuildingTemplateAsync(BuildingTemplate template)
        {
            // The level data is kept as a single JSON column, serialized once so both the update
            // and the insert paths use it.
            string buildingLevelsJson = JsonSerializer.Serialize(template.BuildingLevels);

            if (template.ID > 0)
            {
                // Matching on UserID as well means an ID owned by another user is not found, so
                // the code falls through and inserts a new row for the current player.
                BuildingTemplateRecord? existing = await DbContext.BuildingTemplates
                    .FirstOrDefaultAsync(bt => bt.ID == template.ID && bt.UserID == Player.UserID);

                if (existing is not null)
                {
                    existing.Name = template.Name;
                    existing.BuildingLevelsJson = buildingLevelsJson;
                    existing.UpdatedAt = DateTime.UtcNow;
                    await DbContext.SaveChangesAsync();
                    return template;
                }
            }

            var record = new BuildingTemplateRecord
            {
                UserID = Player.UserID,
                Name = template.Name,
                BuildingLevelsJson = buildingLevelsJson
            };
            await DbContext.BuildingTemplates.AddAsync(record);
            await DbContext.SaveChangesAsync();

            // The key is read after SaveChangesAsync, so the caller's template carries the ID
            // assigned by the save.
            template.ID = record.ID;
            return template;
        }

        public async Task<CustomScript> SaveCustomScriptAsync(CustomScript script)
        {
            if (script.ID > 0)
            {
                CustomScriptRecord? existing = await DbContext.CustomScripts
                    .FirstOrDefaultAsync(s => s.ID == script.ID && s.UserID == Player.UserID);

                if (existing is not null)
                {
                    // AddedAt is left unchanged when updating.
                    existing.Name = script.Name;
                    existing.Description = script.Description;
                    existing.Filepath = script.Filepath;
                    existing.Enabled = script.Enabled;
                    await DbContext.SaveChangesAsync();
                    return script;
                }
            }

            // An unset AddedAt (default DateTime) is replaced with the current UTC time.
            var record = new CustomScriptRecord
            {
                UserID = Player.UserID,
                Name = script.Name,
                Description = script.Description,
                Filepath = script.Filepath,
                AddedAt = script.AddedAt == default ? DateTime.UtcNow : script.AddedAt,
                Enabled = script.Enabled
            };
            await DbContext.CustomScripts.AddAsync(record);
            await DbContext.SaveChangesAsync();

            script.ID = record.ID;
            // The timestamp is copied back so the caller sees the time that was actually stored.
            script.AddedAt = record.AddedAt;
            return script;
        }
    }
}
