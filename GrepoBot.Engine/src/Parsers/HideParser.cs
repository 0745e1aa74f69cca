using GrepoBot.Models.DTOs;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Reads a town's hide: <c>town_id</c>, <c>level</c>, <c>stored</c>, <c>capacity</c> (null =
/// unlimited) and the town's <c>iron</c>.
/// </summary>
public static class HideParser
{
    /// <summary>
    /// A refused request throws with the game's message.
    /// </summary>
    public static HideState ParseHide(string json)
    {
        JToken body = GameJson.GetBody(GameJson.Parse(json));
        if (GameJson.GetError(body) is { } error)
        {
            throw new InvalidOperationException($"The game refused the hide request: {error}");
        }

        return new HideState(body.Require<int>("town_id"), body.Require<int>("level"), body.Value<int>("stored"), body.Value<int?>("capacity"), body.Require<int>("iron"));
    }
}
