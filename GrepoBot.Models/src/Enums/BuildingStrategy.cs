namespace GrepoBot.Models.Enums;

/// <summary>
/// StrictDominoPriority stops at the first template building that is blocked locally; SkipBlocked
/// moves on to the next one.
/// </summary>
public enum BuildingStrategy
{
    StrictDominoPriority,
    SkipBlocked
}
