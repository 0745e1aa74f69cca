using GrepoBot.Models.Bot;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Reads culture replies: the overview of all towns, one town's culture and a celebration start.
/// </summary>
public static class CultureParser
{
    /// <summary>
    /// Reads the culture overview (<c>towns[]</c> with what each can start) or one town's culture
    /// (<c>town_id</c> and its <c>startable</c>). Without either, StartableCelebrations stays null.
    /// A refused request throws with the game's message.
    /// </summary>
    public static CultureOverview ParseCultureOverview(string json)
    {
        var body = GameJson.GetBody(GameJson.Parse(json));
        if (GameJson.GetError(body) is { } error)
        {
            throw new InvalidOperationException($"The game refused the culture request: {error}");
        }

        Dictionary<int, IReadOnlySet<CelebrationType>>? startable = null;
        if (body["towns"] is JArray towns)
        {
            startable = towns.ToDictionary(town => GameJson.Require<int>(town, "id"), town => ReadTypes(town["startable"]));
        }
        else if (body["town_id"] != null && body["startable"] != null)
        {
            startable = new() { [GameJson.Require<int>(body, "town_id")] = ReadTypes(body["startable"]) };
        }

        return new CultureOverview
        {
            CultureLevel = body.Value<int?>("culture_level"),
            CulturePoints = body.Value<int?>("culture_points"),
            CulturePointsForNextLevel = body.Value<int?>("culture_points_next_level"),
            // Celebration types the enum does not know are left out.
            RunningCelebrations = (body["celebrations"] as JArray ?? [])
                .SelectMany(celebration => ReadType(celebration["celebration_type"]) is { } type
                    ? [new RunningCelebration(
                        GameJson.Require<int>(celebration, "town_id"),
                        type,
                        GameJson.FromUnixTime(GameJson.Require<long>(celebration, "finished_at")))]
                    : Array.Empty<RunningCelebration>())
                .ToList(),
            StartableCelebrations = startable,
        };
    }

    /// <summary>
    /// Reads the reply to a start in one town (<c>town_id</c>) or in all towns
    /// (<c>started_town_ids</c>), with the battle points its notifications carry.
    /// </summary>
    public static CelebrationStartResult ParseCelebrationStart(string json)
    {
        var body = GameJson.GetBody(GameJson.Parse(json));
        var result = GameJson.ParseActionResult(body);

        List<int> started = body["started_town_ids"] is JArray ids
            ? ids.Select(id => id.Value<int>()).ToList()
            : body.Value<int?>("town_id") is int townId && result.Success ? [townId] : [];

        return new CelebrationStartResult(result.Error!, started, PlayerParser.FindBattlePoints(body));
    }

    private static IReadOnlySet<CelebrationType> ReadTypes(JToken? types) =>
        (types as JArray ?? []).Select(ReadType).OfType<CelebrationType>().ToHashSet();

    private static CelebrationType? ReadType(JToken? type) =>
        ExtensionMethods.TryParseCelebrationType(type?.Value<string>() ?? "", out var celebrationType) ? celebrationType : null;
}
