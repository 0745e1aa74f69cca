/*
 * Models snapshots for planning celebrations in each town. CultureOverview carries the culture
 * values that were read and the celebrations now running. CulturePlan groups the per-town slot
 * lists with the available battle points and gold and the town that has Orpheus. From these slots
 * it derives the planned slots and the earliest finish time among running slots. The properties
 * are set only at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Models.Bot;

public class CultureOverview
{
    public IReadOnlyList<RunningCelebration> RunningCelebrations { get; init; } = [];

    public int? CultureLevel { get; init; }

    public int? CulturePoints { get; init; }

    public int? CulturePointsForNextLevel { get; init; }

    /// <summary>
    /// Per-town celebrations that can still be started.
    /// <c>null</c> = never measured (assume startable); an empty set = nothing startable.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlySet<CelebrationType>>? StartableCelebrations { get; init; }

    /// <summary>
    /// Returns the first matching running celebration's finish time, or null when that town has
    /// none of that type running.
    /// </summary>
    public DateTime? GetFinishedAt(int townId, CelebrationType type)
        => RunningCelebrations.FirstOrDefault(c => c.TownId == townId && c.Type == type)?.FinishedAt;

    /// <summary>
    /// A null dictionary allows everything. Once the dictionary has been measured, a town missing
    /// from it allows nothing.
    /// </summary>
    public bool IsStartableByGame(int townId, CelebrationType type)
        => StartableCelebrations is null
           || (StartableCelebrations.TryGetValue(townId, out var set) && set.Contains(type));
}

public record RunningCelebration(int TownId, CelebrationType Type, DateTime FinishedAt);

public class CulturePlan
{
    public CultureOverview Overview { get; init; } = new();

    public IReadOnlyList<TownCulturePlan> Towns { get; init; } = [];

    public int? AvailableBattlePoints { get; init; }

    public int? AvailableGold { get; init; }

    public int? OrpheusTownId { get; init; }

    /// <summary>
    /// Builds a new list on each access.
    /// </summary>
    public IReadOnlyList<CelebrationSlot> PlannedSlots
        => Towns.SelectMany(t => t.Slots).Where(s => s.Status == CelebrationSlotStatus.Planned).ToList();

    /// <summary>
    /// Min over nullable values returns null when no slot is running.
    /// </summary>
    public DateTime? NextFinishedAt
        => Towns.SelectMany(t => t.Slots).Where(s => s.Status == CelebrationSlotStatus.Running)
            .Min(s => s.FinishedAt);

    /// <summary>
    /// Counted from the overview's running celebrations, not from the slots' Running status.
    /// </summary>
    public int RunningCount => Overview.RunningCelebrations.Count;
}

public record TownCulturePlan(
    Town Town,
    bool HasOrpheus,
    IReadOnlyList<CelebrationSlot> Slots);

/// <summary>
/// A slot made without a status is the slot of a celebration type switched off in the configuration.
/// </summary>
public record CelebrationSlot(
    Town Town,
    CelebrationType Type,
    CelebrationSlotStatus Status = CelebrationSlotStatus.Disabled,
    DateTime? FinishedAt = null);
