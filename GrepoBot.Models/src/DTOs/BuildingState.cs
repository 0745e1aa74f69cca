/*
 * Immutable snapshot of one building's status in a town: its level, whether an upgrade or
 * tear-down is allowed and how long each takes, and the resources, population and prerequisite
 * buildings still needed for the next level.
 */
using GrepoBot.Models.Enums;
using System;
using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

public record BuildingState
{
    public TimeSpan BuildingTime { get; init; }
    public bool CanTearDown { get; init; }
    public bool CanUpgrade { get; init; }
    public bool EnoughResources { get; init; }
    public bool EnoughStorage { get; init; }
    public bool HasMaxLevel { get; init; }
    public bool IsSpecial { get; init; }
    public int Level { get; init; }
    /// <summary>
    /// Defaults to an empty map rather than null, so callers can enumerate it without a null check
    /// when no dependencies were supplied.
    /// </summary>
    public IReadOnlyDictionary<BuildingType, int> MissingDependencies { get; init; } = new Dictionary<BuildingType, int>();
    public int PopulationForNextLevel { get; init; }
    public int PopulationFreeOnTearDown { get; init; }
    /// <summary>
    /// Also defaults to an empty map, keyed by resource with an integer amount for each.
    /// </summary>
    public IReadOnlyDictionary<Resource, int> ResourcesNeeded { get; init; } = new Dictionary<Resource, int>();
    public TimeSpan TearDownTime { get; init; }
}
