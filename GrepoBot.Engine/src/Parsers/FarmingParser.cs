/*
 * Turns the game's farming responses into DTOs: farm towns and their relations come from model
 * collections, action results from notifications, and per-town resources, population, loads and
 * timings from window bodies. Every method parses the raw string itself through GameJson and
 * unwraps the envelope with GetBody or GetCollectionData. Fields read with Require throw
 * JsonDataException naming the field's path when they are absent or null, while fields read with
 * plain Value fall back to the type's default. The methods share no state and can be called in any
 * order, and relation entries from collections and from notifications both go through
 * ReadRelation.
 */
using GrepoBot.Engine.Exceptions;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Provides methods for parsing farming-related JSON responses into structured .NET objects.
/// </summary>
public static class FarmingParser
{
    /// <summary>
    /// A response without a FarmTowns collection yields an empty list. Enum.Parse ignores case but
    /// throws for a resource name that is not a Resource member, and number_on_island reads as 0
    /// when absent.
    /// </summary>
    public static List<FarmTownData> ParseFarmTowns(string json)
    {
        var root = GameJson.Parse(json);

        return GameJson.GetCollectionData(root, "FarmTowns")
            .Select(village => new FarmTownData(
                GameJson.Require<int>(village, "id"),
                GameJson.Require<string>(village, "name"),
                village.Value<int>("number_on_island"),
                Enum.Parse<Resource>(GameJson.Require<string>(village, "resource_offer"), true),
                Enum.Parse<Resource>(GameJson.Require<string>(village, "resource_demand"), true),
                GameJson.Require<int>(village, "island_x"),
                GameJson.Require<int>(village, "island_y")))
            .ToList();
    }

    /// <summary>
    /// A missing FarmTownPlayerRelations collection reads as an empty list rather than an error.
    /// </summary>
    public static List<VillageRelation> ParseVillageRelations(string json)
    {
        var root = GameJson.Parse(json);
        return GameJson.GetCollectionData(root, "FarmTownPlayerRelations")
            .Select(ReadRelation)
            .ToList();
    }

    public static VillageActionResult ParseVillageActionResponse(string json)
    {
        var body = GameJson.GetBody(GameJson.Parse(json));

        // Battle points stay null unless some notification carries PlayerKillpoints; if several
        // do, the last one read wins.
        int? availableBattlePoints = null;
        List<VillageRelation> relations = new List<VillageRelation>();

        foreach (var raw in GameJson.GetNotificationParams(body))
        {
            // The continue means a notification holding a relation is never also checked for
            // killpoints.
            if (raw["FarmTownPlayerRelation"] is JObject relationModel)
            {
                relations.Add(ReadRelation(relationModel));
                continue;
            }

            if (raw["PlayerKillpoints"] is JObject killpoints)
            {
                availableBattlePoints = PlayerParser.CalculateAvailableBattlePoints(killpoints);
            }
        }

        // ParseActionResult throws when the body has neither success nor error, so a response
        // lacking both fails here even after its relations were read.
        return new VillageActionResult(GameJson.ParseActionResult(body).Error, availableBattlePoints)
        {
            UpdatedRelations = relations
        };
    }

    /// <summary>
    /// Extracts town state update data (incl. population) from the FarmTownOverview response.
    /// The response contains a 'towns' array, each with its resources, storage volume and free population.
    /// </summary>
    public static List<TownStateUpdate> ParseFarmingOverview(string json)
    {
        // Here wood, stone and iron sit under a nested resources object, which RequireResource
        // unwraps; ClaimLoadsMultiple puts them directly on the town.
        return RequireTowns(json)
            .Select(town => new TownStateUpdate(
                GameJson.Require<int>(town, "id"),
                RequireResource(town, "wood"),
                RequireResource(town, "stone"),
                RequireResource(town, "iron"))
            {
                Storage = GameJson.Require<int>(town, "storage_volume"),
                AvailablePopulation = GameJson.Require<int>(town, "free_population"),
            })
            .ToList();
    }

    /// <summary>
    /// Extracts town state update data (incl. resources and population) from the ClaimLoadsMultiple response.
    /// The response contains a 'towns' array where each element is a town with resources and population info.
    /// </summary>
    public static List<TownStateUpdate> ParseClaimLoadsMultiple(string json)
    {
        // Besides resources, each town reports four research flags, which are mapped onto Research
        // members; any of them missing or null throws.
        return RequireTowns(json)
            .Select(town => new TownStateUpdate(
                GameJson.Require<int>(town, "id"),
                GameJson.Require<int>(town, "wood"),
                GameJson.Require<int>(town, "stone"),
                GameJson.Require<int>(town, "iron"))
            {
                Storage = GameJson.Require<int>(town, "storage_volume"),
                AvailablePopulation = GameJson.Require<int>(town, "free_population"),
                Researches = new Dictionary<Research, bool>
                {
                    [Research.LootCaverns] = GameJson.Require<bool>(town, "booty_researched"),
                    [Research.TradeAgreement] = GameJson.Require<bool>(town, "diplomacy_researched"),
                    [Research.DolabraPottery] = GameJson.Require<bool>(town, "pottery_researched"),
                    [Research.MasterColonists] = GameJson.Require<bool>(town, "plow_researched"),
                }
            })
            .ToList();
    }

    /// <summary>
    /// Extracts loads_data from the FarmingOverview response for all towns.
    /// </summary>
    public static Dictionary<int, int> ParseMultipleTownsLoads(string json, int farmingOption)
    {
        // towns_data must be an object keyed by town id, not an array; anything else throws
        // JsonDataException naming the expected type.
        var body = GameJson.GetBody(GameJson.Parse(json));
        var townData = GameJson.RequireToken(body, "towns_data");
        if (townData is not JObject townDataObject)
        {
            throw new JsonDataException(townData.Path, "object");
        }

        var loadsData = new Dictionary<int, int>();
        foreach (var property in townDataObject.Properties())
        {
            // Property names that are not integers are skipped, so only town-id keys produce
            // entries.
            if (!int.TryParse(property.Name, out var townId))
            {
                continue;
            }

            // farmingOption is a 1-based position among the loads_data properties in their JSON
            // order: option 2 reads the second property's value. A missing loads_data, a position
            // past the end or a null value all become null here.
            var availableLoads = (property.Value["loads_data"] as JObject)
                ?.Properties()
                .ElementAtOrDefault(farmingOption - 1)
                ?.Value
                .Value<int?>();

            // Those null cases are stored as 0 loads, so every numeric town key gets an entry.
            loadsData[townId] = availableLoads ?? 0;
        }

        return loadsData;
    }

    /// <summary>
    /// Extracts the loot time of the first village from the FarmingOverview JSON.
    /// </summary>
    public static DateTime ParseNextLootTime(string json)
    {
        var body = GameJson.GetBody(GameJson.Parse(json));
        var farmTownList = GameJson.RequireToken(body, "farm_town_list");
        // Only the first village's loot time is read; an empty farm_town_list throws instead of
        // returning a default.
        var firstVillage = farmTownList.First ?? throw new JsonDataException(farmTownList.Path, "at least one village");

        // loot is in unix seconds and is converted to local time.
        return GameJson.FromUnixTime(GameJson.Require<long>(firstVillage, "loot"));
    }

    /// <summary>
    /// Checks if a specific farming option has resources available for claiming.
    /// Returns the number of claimable resources, or 0 if already claimed or loads not available yet.
    /// </summary>
    public static int ParseClaimableResources(string json, int farmingOption)
    {
        var body = GameJson.GetBody(GameJson.Parse(json));
        var claimResourceValues = GameJson.RequireToken(body, "claim_resource_values");

        // The 1-based farmingOption indexes the array at farmingOption - 1, so option 1 reads
        // element 0.
        var claimResources = claimResourceValues[farmingOption - 1]?.Value<int?>();
        // A null entry is treated as malformed and reported with the indexed path, e.g.
        // claim_resource_values[0], rather than returned as 0.
        if (!claimResources.HasValue)
        {
            throw new JsonDataException($"{claimResourceValues.Path}[{farmingOption - 1}]");
        }

        return claimResources.Value;
    }

    // ── Shared helpers ───────────────────────────────────────────

    /// <summary>
    /// Reads a farm-town relation entry; its times are given in unix seconds.
    /// </summary>
    private static VillageRelation ReadRelation(JToken relation)
    {
        // Only expansion_at treats 0 as unset, so a 0 there gives null while a 0 in lootable_at or
        // last_looted_at converts to the unix epoch. upgrade_time is seconds turned into a
        // TimeSpan, null when absent, and status, stage and trade ratio default to 0 when missing.
        return new VillageRelation
        {
            FarmTownId = GameJson.Require<int>(relation, "farm_town_id"),
            RelationId = GameJson.Require<int>(relation, "id"),
            RelationStatus = relation.Value<int>("relation_status"),
            ExpansionStage = relation.Value<int>("expansion_stage"),
            TradeRatio = relation.Value<float>("trade_ratio"),
            ExpansionAt = GameJson.GetUnixTime(relation, "expansion_at", zeroIsNull: true),
            NextUpgradeCost = relation.Value<int?>("upgrade_cost"),
            NextUpgradeDuration = relation.Value<int?>("upgrade_time") is int seconds
                ? TimeSpan.FromSeconds(seconds)
                : null,
            LootAvailableAt = GameJson.GetUnixTime(relation, "lootable_at"),
            LastLootedAt = GameJson.GetUnixTime(relation, "last_looted_at")
        };
    }

    /// <summary>
    /// Throws when towns is missing or null; the token is returned unchanged for the caller to
    /// enumerate.
    /// </summary>
    private static IEnumerable<JToken> RequireTowns(string json)
    {
        var body = GameJson.GetBody(GameJson.Parse(json));
        return GameJson.RequireToken(body, "towns");
    }

    /// <summary>
    /// Reads town.resources.&lt;name&gt;, so a missing resources object and a missing single
    /// resource both throw with their own path.
    /// </summary>
    private static int RequireResource(JToken town, string resource)
    {
        var resources = GameJson.RequireToken(town, "resources");

        return GameJson.Require<int>(resources, resource);
    }
}
