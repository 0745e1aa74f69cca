using System;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// The player data the game page holds right after the world is entered.
/// </summary>
public class InitialPlayerData(int playerId, string csrfToken, int defaultTownId, DateTime? worldStart)
{
    public string CsrfToken { get; } = csrfToken;
    public int DefaultTownId { get; } = defaultTownId;
    public int PlayerId { get; } = playerId;
    public DateTime? WorldStart { get; } = worldStart;
}
