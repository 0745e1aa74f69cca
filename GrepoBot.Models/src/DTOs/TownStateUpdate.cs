using GrepoBot.Models.Enums;
using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// An immutable snapshot of a town's resources and related state.
/// </summary>
public record TownStateUpdate(int TownId, int Wood, int Stone, int Iron)
{
    /// <summary>
    /// The available population of the town, if known.
    /// </summary>
    public int? AvailablePopulation { get; init; }

    /// <summary>
    /// The current espionage storage of the town, if known.
    /// </summary>
    public int? EspionageStorage { get; init; }

    /// <summary>
    /// The town's researches and whether each one is unlocked, if known.
    /// </summary>
    public IReadOnlyDictionary<Research, bool>? Researches { get; init; }

    /// <summary>
    /// The storage capacity of the town, if known.
    /// </summary>
    public int? Storage { get; init; }
}
