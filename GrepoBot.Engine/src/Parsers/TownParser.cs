/*
 * Reads town-related responses into DTOs: towns, research flags, units and heroes from model
 * collections, town lists and resources from plain top-level arrays, and islands from a map reply.
 * Required values go through GameJson.Require and throw JsonDataException with the field's path,
 * while optional ones fall back to defaults, and entries whose type or enum name cannot be read
 * are skipped or given a fallback. The class keeps no state.
 */
using GrepoBot.Engine.Exceptions;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Newtonsoft.Json.Linq;
using System.Text.Json;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Provides methods for parsing town-related JSON responses into structured .NET objects.
/// </summary>
public static class TownParser
{
    /// <summary>
    /// Entries that deserialize to null are dropped by OfType, and an absent Towns collection reads
    /// as an empty list.
    /// </summary>
    public static List<JSONTown> ParseTowns(string json) =>
        GameJson.GetCollectionData(GameJson.Parse(json), "Towns")
            .Select(town => town.ToObject<JSONTown>())
            .OfType<JSONTown>()
            .ToList();

    /// <summary>
    /// Reads the towns the GetPlayerTownsData script lists.
    /// </summary>
    public static List<JSONTown> ParsePlayerTowns(string json) =>
        GameJson.ParseArray(json).ToObject<List<JSONTown>>() ?? [];

    /// <summary>
    /// Reads the islands of a map_data reply: <c>islands[]</c> with id, x, y, sea_id, type,
    /// is_rock, res_rare and res_plenty.
    /// </summary>
    public static List<(int ID, int X, int Y, int SeaID, int Type, bool IsRock, Resource Rare, Resource Plenty)> ParseIslands(string json) =>
        GameJson.RequireToken(GameJson.GetBody(GameJson.Parse(json)), "islands")
            .Select(island => (
                GameJson.Require<int>(island, "id"),
                GameJson.Require<int>(island, "x"),
                GameJson.Require<int>(island, "y"),
                island.Value<int>("sea_id"),
                island.Value<int>("type"),
                island.Value<bool>("is_rock"),
                Enum.TryParse(island.Value<string>("res_rare"), true, out Resource rare) ? rare : Resource.Wood,
                Enum.TryParse(island.Value<string>("res_plenty"), true, out Resource plenty) ? plenty : Resource.Wood))
            .ToList();

    /// <summary>
    /// The response carries only the three resources at its top level, so the town id comes from
    /// the caller.
    /// </summary>
    public static TownStateUpdate ParseTownResources(string json, int townId)
    {
        var root = GameJson.Parse(json);

        return new TownStateUpdate(townId,
            GameJson.Require<int>(root, "wood"),
            GameJson.Require<int>(root, "stone"),
            GameJson.Require<int>(root, "iron"));
    }

    /// <summary>
    /// The reply is a top-level array with no envelope; each element nests its figures under
    /// resources, and espionageStorage defaults to 0 when absent.
    /// </summary>
    public static List<TownStateUpdate> ParseAllTownsResources(string json)
    {
        var updates = new List<TownStateUpdate>();

        foreach (var town in GameJson.ParseArray(json))
        {
            var resources = GameJson.RequireToken(town, "resources");

            updates.Add(new TownStateUpdate(
                GameJson.Require<int>(town, "id"),
                GameJson.Require<int>(resources, "wood"),
                GameJson.Require<int>(resources, "stone"),
                GameJson.Require<int>(resources, "iron"))
            {
                Storage = GameJson.Require<int>(resources, "storage"),
                AvailablePopulation = GameJson.Require<int>(resources, "population"),
                EspionageStorage = town.Value<int>("espionageStorage"),
            });
        }

        return updates;
    }

    public static Dictionary<int, Dictionary<Research, bool>> ParseTownResearches(string json)
    {
        var townResearches = new Dictionary<int, Dictionary<Research, bool>>();

        foreach (var town in GameJson.GetCollectionData(GameJson.Parse(json), "TownResearches"))
        {
            // Entries that are not objects are skipped rather than treated as malformed.
            if (town is not JObject townObj)
            {
                continue;
            }

            var researches = new Dictionary<Research, bool>();
            foreach (var researchProp in townObj.Properties())
            {
                // Skip id property, parse research codes
                if (researchProp.Name != "id" && Enum.TryParse<Research>(researchProp.Name, true, out var research))
                {
                    // Only property names that match a Research member, ignoring case, are kept;
                    // any other property is ignored.
                    researches[research] = researchProp.Value.Value<bool>();
                }
            }

            // A missing id throws, and a duplicate id overwrites the earlier entry.
            townResearches[GameJson.Require<int>(townObj, "id")] = researches;
        }

        return townResearches;
    }

    /// <summary>
    /// Extracts home units for a specific town from raw game data. Returns null if the town has no home units.
    /// </summary>
    public static Dictionary<UnitType, int>? ParseHomeUnits(string json, int townId)
    {
        // Picks the first Units entry whose home and current town both equal townId, i.e. troops
        // that are in their own town; units stationed elsewhere do not match.
        var homeUnits = GameJson
            .GetCollectionData(GameJson.Parse(json), "Units")
            .FirstOrDefault(units =>
                units.Value<int>("home_town_id") == townId &&
                units.Value<int>("current_town_id") == townId);

        // Every UnitType gets an entry, read from the JSON key equal to the enum member's name,
        // with 0 for any that are missing.
        return homeUnits != null
            ? Enum.GetValues<UnitType>().ToDictionary(unit => unit, unit => homeUnits.Value<int?>(unit.ToString()) ?? 0)
            : null;
    }

    public static List<HeroAssignment> ParseHeroes(string json)
    {
        var heroes = new List<HeroAssignment>();

        foreach (var hero in GameJson.GetCollectionData(GameJson.Parse(json), "PlayerHeroes"))
        {
            // Heroes whose type is not a HeroType member, ignoring case, are skipped.
            if (!Enum.TryParse<HeroType>(hero.Value<string>("type"), true, out var heroType))
            {
                continue;
            }

            // home_town_id stays null for a hero with no home town, and the two unix-second times
            // become null when absent.
            heroes.Add(new HeroAssignment(hero.Value<int?>("home_town_id"), new Hero
            {
                Type = heroType,
                Level = hero.Value<int>("level"),
                CuredAt = GameJson.GetUnixTime(hero, "cured_at"),
                TownArrivalAt = GameJson.GetUnixTime(hero, "town_arrival_at"),
            }));
        }

        return heroes;
    }
}
