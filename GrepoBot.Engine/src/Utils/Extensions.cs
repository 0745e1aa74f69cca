/*
 * Maps database records to bot models. A building template's levels are stored as JSON and are
 * deserialized into a building-type-to-level dictionary, while a custom script's fields are copied
 * directly, with the ID set through the initializer.
 */
using System.Text.Json;
using GrepoBot.Dal.Models;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;

namespace GrepoBot.Engine.Utils;

public static class Extensions
{
    public static BuildingTemplate ConvertToTemplate(this BuildingTemplateRecord record)
    {
        // JSON that reads null yields null here and is replaced by an empty dictionary below.
        // Malformed JSON makes Deserialize throw.
        var templateLevels = JsonSerializer.Deserialize<Dictionary<BuildingType, int>>(record.BuildingLevelsJson);
        
        return new BuildingTemplate
        {
            ID = record.ID,
            Name = record.Name,
            BuildingLevels = templateLevels ?? []
        };
    }

    public static CustomScript ConvertToCustomScript(this CustomScriptRecord record)
    {
        return new CustomScript(record.Name, record.Filepath, record.AddedAt, record.Enabled, record.Description)
        {
            ID = record.ID
        };
    }
}
