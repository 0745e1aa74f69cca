using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// Result of an action against a farm village.
/// </summary>
public record VillageActionResult(string? Error, int? AvailableBattlePoints = null) : GameActionResult(Error)
{
    /// <summary>
    /// Relations whose state was updated by this action.
    /// </summary>
    public IReadOnlyList<VillageRelation> UpdatedRelations { get; init; } = [];
}
