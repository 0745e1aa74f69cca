using GrepoBot.Engine.Exceptions;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Provides methods for parsing account and player-level JSON responses.
/// </summary>
public static class PlayerParser
{
    public static InitialPlayerData ParseInitialData(string json)
    {
        var root = GameJson.Parse(json);

        // worldStart is optional. Only a number is converted; a string, null or absence gives
        // null.
        return new InitialPlayerData(
            playerId: GameJson.Require<int>(root, "playerId"),
            csrfToken: GameJson.Require<string>(root, "csrfToken"),
            defaultTownId: GameJson.Require<int>(root, "defaultTownId"),
            worldStart: root["worldStart"]?.Type is JTokenType.Integer or JTokenType.Float
                ? GameJson.FromUnixTime(root.Value<long>("worldStart"))
                : null);
    }

    public static IReadOnlyDictionary<PlayerAdviser, long> ParsePremiumAdvisers(string json)
    {
        var data = GameJson.RequireModelData(GameJson.Parse(json), "PremiumFeatures");

        // Every adviser in AdviserKeys gets an entry, and absent or null values read as 0.
        return AdviserKeys.ToDictionary(adviser => adviser.Key, adviser => data.Value<long?>(adviser.Value) ?? 0);
    }

    public static PlayerGodsData ParsePlayerGods(string json)
    {
        var data = GameJson.RequireModelData(GameJson.Parse(json), "PlayerGods");
        var production = data["production_overview"];

        var favor = new Dictionary<God, int>();
        foreach (var god in Enum.GetValues<God>())
        {
            // Production entries are keyed by the lower-cased god name. Gods without one are left
            // out of favor rather than set to 0.
            var godProduction = production?[god.ToString().ToLower()];
            if (godProduction != null)
            {
                favor[god] = godProduction.Value<int>("current");
            }
        }

        return new PlayerGodsData(
            currentFury: data.Value<int>("fury"),
            maxFavor: data.Value<int>("max_favor"),
            maxFury: data.Value<int>("max_fury"),
            currentFavor: favor);
    }

    /// <summary>
    /// Reads current gold from the PlayerLedger model, or null when the response does not contain it.
    /// </summary>
    public static int? ParseGold(string json) =>
        GameJson.GetModelData(GameJson.Parse(json), "PlayerLedger")?.Value<int?>("gold");

    /// <summary>
    /// Reads the available battle points from the player's killpoints model, or null when the
    /// response does not contain it.
    /// </summary>
    public static int? ParseBattlePoints(string json)
    {
        var killpoints = GameJson.GetModelData(GameJson.Parse(json), "PlayerKillpoints");
        return killpoints != null ? CalculateAvailableBattlePoints(killpoints) : null;
    }

    /// <summary>
    /// Battle point balance (attack plus defence points minus those used), floored at zero.
    /// </summary>
    internal static int CalculateAvailableBattlePoints(JToken killpoints)
    {
        var att = killpoints.Value<int?>("att") ?? 0;
        var def = killpoints.Value<int?>("def") ?? 0;
        var used = killpoints.Value<int?>("used") ?? 0;

        // Missing fields count as 0. For example, att 120, def 30 and used 200 give 0 rather than
        // -50, while used 100 gives 50.
        return Math.Max(0, att + def - used);
    }

    /// <summary>
    /// Finds a battle-point model in an action response: on the notifications, else in the models map.
    /// </summary>
    internal static int? FindBattlePoints(JToken body)
    {
        int? points = null;

        foreach (var params_ in GameJson.GetNotificationParams(body))
        {
            if (params_["PlayerKillpoints"] is JObject killpoints)
            {
                points = CalculateAvailableBattlePoints(killpoints);
            }
        }

        // The models map is consulted only when no notification carried killpoints. Among
        // notifications, the last one wins.
        if (!points.HasValue && body["models"]?["PlayerKillpoints"]?["data"] is JObject modelKillpoints)
        {
            points = CalculateAvailableBattlePoints(modelKillpoints);
        }

        return points;
    }

    /// <summary>
    /// Wire keys differ from the enum names. An adviser missing from this map never appears in
    /// ParsePremiumAdvisers.
    /// </summary>
    private static readonly IReadOnlyDictionary<PlayerAdviser, string> AdviserKeys = new Dictionary<PlayerAdviser, string>
    {
        [PlayerAdviser.Administrator] = "curator",
        [PlayerAdviser.Merchant] = "trader",
        [PlayerAdviser.Priestess] = "priest",
        [PlayerAdviser.Commander] = "commander",
        [PlayerAdviser.Captain] = "captain",
    };
}
