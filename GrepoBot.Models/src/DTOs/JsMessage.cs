using System.Text.Json;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// A message the game page posted. CorrelationId is set when it answers a correlated script and
/// null otherwise.
/// </summary>
public record JsMessage(string? CorrelationId, string Text)
{
    /// <summary>
    /// JavaScript that posts the string value of <paramref name="textExpression"/> as the answer to
    /// <paramref name="correlationId"/>: <c>invokeCSharpAction('{"correlationId":"…","text":"…"}')</c>.
    /// </summary>
    public static string PostScript(string correlationId, string textExpression) =>
        $"invokeCSharpAction(JSON.stringify({{ correlationId: {JsonSerializer.Serialize(correlationId)}, text: String({textExpression}) }}));";

    /// <summary>
    /// Reads a text the page posted: an answer written by <see cref="PostScript"/> gives its id and
    /// text, any other text is a message without an id.
    /// </summary>
    public static JsMessage FromPosted(string posted)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(posted);
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("correlationId", out JsonElement id) && id.ValueKind == JsonValueKind.String
                && root.TryGetProperty("text", out JsonElement text) && text.ValueKind == JsonValueKind.String)
            {
                return new JsMessage(id.GetString(), text.GetString()!);
            }
        }
        catch (JsonException)
        {
        }

        return new JsMessage(null, posted);
    }
}
