using System;
using GrepoBot.Models.Constants;

namespace GrepoBot.Models.DTOs;

/// <summary>
/// Represents a personalized relation between a town and a farm (village).
/// </summary>
public record VillageRelation
{
    /// <summary>
    /// The UTC datetime of when this village expands to its next stage, if known.
    /// </summary>
    public DateTime? ExpansionAt { get; init; }

    /// <summary>
    /// Gets the current level of the village.
    /// </summary>
    public int ExpansionStage { get; init; }

    /// <summary>
    /// Gets the unique identifier for the farm town associated with this resource.
    /// </summary>
    public int FarmTownId { get; init; }

    /// <summary>
    /// Indicates whether the entity is locked based on its current relation status.
    /// </summary>
    public bool IsLocked => RelationStatus == 0;

    /// <summary>
    /// Gets a value indicating whether the entity is currently owned.
    /// </summary>
    public bool IsOwned => RelationStatus == 1;

    /// <summary>
    /// Timestamp (UTC) of the last time the village was looted.
    /// </summary>
    public DateTime? LastLootedAt { get; init; }

    /// <summary>
    /// Timestamp (UTC) of when the village will next be available for looting.
    /// </summary>
    public DateTime? LootAvailableAt { get; init; }

    /// <summary>
    /// Cost of the next stage upgrade, if known.
    /// </summary>
    public int? NextUpgradeCost { get; init; }

    /// <summary>
    /// The duration of the next expansion upgrade, if known.
    /// </summary>
    public TimeSpan? NextUpgradeDuration { get; init; }

    /// <summary>
    /// Gets the unique identifier of this relation.
    /// </summary>
    public int RelationId { get; init; }

    /// <summary>
    /// Gets the current status of the relation as an integer code.
    /// 0 means locked, 1 means owned.
    /// </summary>
    public int RelationStatus { get; init; }

    /// <summary>
    /// The trade ratio of this farm.
    /// </summary>
    public float TradeRatio { get; init; }
}
