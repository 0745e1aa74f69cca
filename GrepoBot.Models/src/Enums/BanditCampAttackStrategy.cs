namespace GrepoBot.Models.Enums;

/// <summary>
/// Which units attack a stage. Either way only a town whose units are enough to win attacks.
/// </summary>
public enum BanditCampAttackStrategy
{
    /// <summary>
    /// The smallest force of a single unit type that wins the stage.
    /// </summary>
    FewestUnits,

    /// <summary>
    /// Every land unit of the town.
    /// </summary>
    AllUnits
}
