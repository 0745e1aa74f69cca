namespace GrepoBot.Models.Enums;

/// <summary>
/// The lower-cased names are the game's god keys.
/// </summary>
public enum God
{
    Zeus,
    Poseidon,
    Hera,
    Athena,
    Hades,
    Artemis,
    Aphrodite,
    Ares
}
