namespace GrepoBot.Models.DTOs;

/// <summary>
/// Result of an action sent to the game. A null Error means the game reported success.
/// </summary>
public record GameActionResult(string? Error = null)
{
    public bool Success => Error is null;
}
