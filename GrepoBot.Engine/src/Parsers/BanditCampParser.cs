using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Reads the bandit camp's state and the reply to an attack on it.
/// </summary>
public static class BanditCampParser
{
    /// <summary>
    /// Reads <c>stage</c>, <c>completed</c>, <c>units_needed</c> (unit types the enum does not
    /// know are left out), <c>pending_reward</c> and <c>battle_points_today</c>. A refused request
    /// throws with the game's message.
    /// </summary>
    public static BanditCampState ParseBanditCamp(string json)
    {
        JToken body = GameJson.GetBody(GameJson.Parse(json));
        if (GameJson.GetError(body) is { } error)
        {
            throw new InvalidOperationException($"The game refused the bandit camp request: {error}");
        }

        Dictionary<UnitType, int> unitsNeeded = (body["units_needed"] as JObject ?? [])
            .Properties()
            .Where(unit => Enum.TryParse<UnitType>(unit.Name, out _))
            .ToDictionary(unit => Enum.Parse<UnitType>(unit.Name), unit => unit.Value.Value<int>());

        return new BanditCampState(
            body.Require<int>("stage"),
            body.Value<bool>("completed"),
            unitsNeeded,
            body["pending_reward"] is JObject,
            body.Value<int>("battle_points_today"));
    }

    /// <summary>
    /// Reads <c>won</c>, the next <c>stage</c>, <c>battle_points_gained</c> and the battle points
    /// its notifications carry.
    /// </summary>
    public static BanditCampAttackResult ParseAttack(string json)
    {
        JToken body = GameJson.GetBody(GameJson.Parse(json));
        GameActionResult result = GameJson.ParseActionResult(body);

        return new BanditCampAttackResult(result.Error, body.Value<bool>("won"), body.Value<int>("stage"), body.Value<int>("battle_points_gained"), PlayerParser.FindBattlePoints(body));
    }
}
