/*
 * Reads world JSON into World objects. ParseIsPlayingOn reads a single flag, and PopulateWorld
 * fills an existing World from the root fields and then from the "game_config" object. Each config
 * setting is an object whose "value" member holds the data. Timestamps and the endgame type keep
 * their previous values when the JSON lacks a usable one, while most other fields are overwritten,
 * with null or 0 when absent.
 */
namespace GrepoBot.Engine.Parsers;

using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Newtonsoft.Json.Linq;

using static GrepoBot.Engine.Parsers.GameJson;

public static class WorldParser
{
    /// <summary>
    /// A missing or null "playing_on" gives false.
    /// </summary>
    public static bool ParseIsPlayingOn(string json)
    {
        return Parse(json)
            .Value<bool?>(key: "playing_on")
            .GetValueOrDefault();
    }

    public static void PopulateWorld(string json, World world)
    {
        JObject root = Parse(json);
        JToken config = root.RequireToken(key: "game_config");

        world.Name = root.Require<string>(key: "name");
        world.Description = root.Value<string>(key: "description")?.Trim();
        world.IsRecommended = root.Value<bool?>(key: "best").GetValueOrDefault();
        world.IsWorldMasters = root.Value<bool?>(key: "is_world_masters").GetValueOrDefault();

        // EndgameType is copied only when "type" is a string; any other token leaves the current
        // value.
        if (root["type"]?.Type == JTokenType.String)
        {
            world.EndgameType = root.Value<string>(key: "type");
        }

        // A timestamp that is missing or not an integer keeps the value already on the world.
        world.StartedAt = GetIntegerUnixTime(root, key: "started_at") ?? world.StartedAt;
        world.EndedAt = GetIntegerUnixTime(root, key: "ended_at") ?? world.EndedAt;
        world.LoggedInAt = GetIntegerUnixTime(root, key: "logged_in_at") ?? world.LoggedInAt;

        PopulateConquestMode(config, world);
        PopulateGameConfig(config, world);
    }

    private static DateTime? GetIntegerUnixTime(JObject root, string key)
    {
        if (root[key]?.Type != JTokenType.Integer)
        {
            return null;
        }

        return root.GetUnixTime(key);
    }

    /// <summary>
    /// Returns default(T), which is null for the nullable types used here, when the setting or its
    /// "value" member is absent.
    /// </summary>
    private static T? GetConfigValue<T>(JToken config, string key)
    {
        JToken? value = config[key]?["value"];
        return value is null ? default : value.Value<T>();
    }

    /// <summary>
    /// Parses the first whitespace-separated word as an integer, so "48 hours" gives 48. Missing
    /// text or a non-numeric first word gives null.
    /// </summary>
    private static int? GetConfigLeadingNumber(JToken config, string key)
    {
        string? text = GetConfigValue<string>(config, key);
        return int.TryParse(text?.Split()[0], out int value) ? value : null;
    }

    /// <summary>
    /// "conquest_time_hours" wins when both keys exist. With neither key, the conquest type and
    /// duration stay unchanged, and a duration that cannot be parsed becomes 0.
    /// </summary>
    private static void PopulateConquestMode(JToken config, World world)
    {
        if (config[key: "conquest_time_hours"] is not null)
        {
            world.ConquestType = WorldConquestMode.Conquest;
            world.ConquestOrRevoltDurationHours = GetConfigLeadingNumber(config, key: "conquest_time_hours")
                .GetValueOrDefault();
        }
        else if (config[key: "revolt_duration"] is not null)
        {
            world.ConquestType = WorldConquestMode.RevoltDays;
            world.ConquestOrRevoltDurationHours = GetConfigLeadingNumber(config, key: "revolt_duration")
                .GetValueOrDefault();
        }
    }

    private static void PopulateGameConfig(JToken config, World world)
    {
        world.WorldSpeed = GetConfigValue<int?>(config, key: "game_speed");
        world.UnitSpeed = GetConfigValue<int?>(config, key: "unit_speed");
        world.EndgameSpeed = GetConfigValue<string?>(config, key: "endgame_world_speed");
        world.AllianceMembersLimit = GetConfigValue<int?>(config, key: "alliance_limit");
        world.NewPlayersProtectionDays = GetConfigLeadingNumber(config, key: "new_players_protection_days")
            .GetValueOrDefault();
        world.Morale = GetConfigValue<string?>(config, key: "morale_activated");
        world.StartingCitiesCount = GetConfigValue<int?>(config, key: "starting_towns");

        // The night bonus is set only when the text splits on '-' into exactly two parts. Each
        // trimmed part goes through DateTime.Parse, which uses the current culture and throws
        // FormatException on text it cannot read.
        string[]? nightBonusParts = GetConfigValue<string?>(config, key: "night_bonus")?.Split('-');
        if (nightBonusParts is [{ } nightBonusFrom, { } nightBonusTo])
        {
            world.NightBonusFrom = DateTime.Parse(nightBonusFrom.Trim());
            world.NightBonusTo = DateTime.Parse(nightBonusTo.Trim());
        }
    }
}
