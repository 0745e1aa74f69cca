namespace GrepoBot.Models.DTOs;

/// <summary>
/// A message the game page posted. CorrelationId is set when it answers a correlated script and
/// null otherwise.
/// </summary>
public record JsMessage(string? CorrelationId, string Text);
