using GrepoBot.Models.Enums;
using System.Collections.Generic;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// An immutable snapshot of the buildings of a single town.
/// <see cref="IsInGameQueueFull"/> tells whether the town's in-game queue is full.
/// </summary>
public record TownBuildingData(
    int TownId,
    bool IsInGameQueueFull,
    IReadOnlyDictionary<BuildingType, BuildingState> Buildings);
