using GrepoBot.Engine.Exceptions;
using GrepoBot.Models.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Provides helpers for navigating the envelopes Grepolis uses on the wire, so parsers work with
/// the actual body instead of framework metadata.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Window requests may wrap the real body in a <c>json</c> member.</description></item>
/// <item><description>Model requests answer with <c>{ models: { Name: { data } } }</c>,
/// and lists in <c>collections</c>.</description></item>
/// <item><description>Action responses carry their model fragments in <c>notifications</c>.</description></item>
/// </list>
/// </remarks>
public static class GameJson
{
    public static JObject Parse(string json) => JObject.Parse(json);

    public static JArray ParseArray(string json) => JArray.Parse(json);

    /// <summary>
    /// Returns the response body: the <c>json</c> member of a window wrapper, or the object itself.
    /// </summary>
    public static JToken GetBody(JObject root) => root["json"] ?? root;

    /// <summary>
    /// Returns a model's data, or null when the response does not contain it.
    /// </summary>
    public static JToken? GetModelData(JObject root, string modelName) =>
        GetBody(root)["models"]?[modelName]?["data"];

    /// <summary>
    /// Returns a model's data, treating its absence as a malformed response.
    /// </summary>
    public static JToken RequireModelData(JObject root, string modelName) =>
        GetModelData(root, modelName) ?? throw new JsonDataException(GetPath(GetBody(root), "models." + modelName + ".data"));

    /// <summary>
    /// Checks whether a collection is present in the response.
    /// </summary>
    public static bool HasCollection(JObject root, string collectionName) =>
        GetBody(root)["collections"]?[collectionName] != null;

    /// <summary>
    /// Returns a collection's entries - each entry is a record wrapped as <c>{ "d": {...} }</c>.
    /// Absent collections read as empty.
    /// </summary>
    public static List<JToken> GetCollectionData(JObject root, string collectionName)
    {
        // A collection that is not an object, such as an array, reads as empty.
        if (GetBody(root)["collections"]?[collectionName] is not JObject collection)
        {
            return [];
        }

        // Entries without a d member are dropped by OfType.
        return collection["data"]?
            .Select(item => item["d"])
            .OfType<JToken>()
            .ToList() ?? [];
    }

    /// <summary>
    /// Returns the notifications of an action response, each carrying its model fragments in
    /// <c>param_str</c>.
    /// </summary>
    public static List<JObject> GetNotificationParams(JToken body)
    {
        var params_ = new List<JObject>();

        // A notifications member that is missing or not an array yields no params.
        foreach (var notification in body["notifications"] as JArray ?? [])
        {
            var paramStr = notification.Value<string>("param_str");
            // Empty or missing param_str entries are skipped. The rest must parse as a JSON object
            // or Parse throws.
            if (!string.IsNullOrEmpty(paramStr))
            {
                params_.Add(Parse(paramStr));
            }
        }

        return params_;
    }

    /// <summary>
    /// Reads a required value from a token.
    /// </summary>
    public static T Require<T>(this JToken token, string key) => RequireToken(token, key).Value<T>()!;

    /// <summary>
    /// Returns a required property, reporting its absence as a malformed response.
    /// </summary>
    public static JToken RequireToken(this JToken token, string key)
    {
        // A JSON null counts as absent, so a field that may legitimately be null must not be read
        // through here. A present value of the wrong type fails inside the Newtonsoft conversion
        // in Require, not as JsonDataException.
        var value = token[key];
        if (value == null || value.Type == JTokenType.Null)
        {
            throw new JsonDataException(GetPath(token, key));
        }

        return value;
    }

    /// <summary>
    /// Reads a unix-seconds value as local time. <paramref name="zeroIsNull"/> treats <c>0</c> as
    /// "not set".
    /// </summary>
    public static DateTime? GetUnixTime(this JToken token, string key, bool zeroIsNull = false)
    {
        // An absent key and a JSON null both return null.
        var seconds = token.Value<long?>(key);
        if (seconds == null || (zeroIsNull && seconds == 0))
        {
            return null;
        }

        return FromUnixTime(seconds.Value);
    }

    /// <summary>
    /// The result depends on the machine's time zone.
    /// </summary>
    public static DateTime FromUnixTime(long timestamp) => DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime;

    /// <summary>
    /// Interprets an action response from its body alone, as the single source of truth:
    /// <c>success</c> and <c>error</c> are members of the body.
    /// </summary>
    public static GameActionResult ParseActionResult(string json) => ParseActionResult(GetBody(Parse(json)));

    public static GameActionResult ParseActionResult(JToken body)
    {
        // Error is checked first, so a body carrying both error and success counts as failed.
        var error = GetError(body);
        if (error != null)
        {
            return new GameActionResult(error);
        }

        // Only the presence of success is checked; its value is never read.
        if (body["success"] != null)
        {
            return new GameActionResult();
        }

        throw new JsonDataException(GetPath(body, "success or error"));
    }

    /// <summary>
    /// Reads the game's own error message off a response body, if present.
    /// </summary>
    public static string? GetError(JToken body)
    {
        var error = body["error"];
        // A non-string error, such as an object, comes back as its JSON text.
        return error != null && error.Type != JTokenType.Null ? error.ToString() : null;
    }

    private static string GetPath(JToken parent, string key)
    {
        var parentPath = parent.Path;
        // Root tokens have an empty path, so the key stands alone. Under path json, key towns
        // gives json.towns.
        return !string.IsNullOrEmpty(parentPath) ? $"{parentPath}.{key}" : key;
    }
}
