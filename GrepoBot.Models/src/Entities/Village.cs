/*
 * Models a village on an island with its trade, expansion and loot state. ApplyRelation copies the
 * relation fields from a VillageRelation. IsUpgrading is derived from ExpansionAt. Although it
 * derives from ReactiveObject, none of its setters raise change notifications.
 */
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Enums;
using ReactiveUI;
using System;

namespace GrepoBot.Models.Entities;

public class Village : ReactiveObject
{
    #region | Properties |

    public Resource Demand { get; set; }

    public DateTime? ExpansionAt { get; set; }

    public int ExpansionStage { get; set; }

    /// <summary>
    /// ID, NumberOnIsland and RelationID start at -1 until they are assigned.
    /// </summary>
    public int ID { get; set; } = -1;

    public bool IsLocked { get; set; }

    /// <summary>
    /// Recomputed on each read against local DateTime.Now, so ExpansionAt must be in local time; a
    /// null or past ExpansionAt gives false.
    /// </summary>
    public bool IsUpgrading => ExpansionAt != null && ExpansionAt.Value > DateTime.Now;

    /// <summary>
    /// Declared non-null but starts unset, so it must be assigned before ToString or any other use.
    /// </summary>
    public Island Island { get; set; } = null!;

    public DateTime? LastLootedAt { get; set; }

    public DateTime? LootAvailableAt { get; set; }

    public string Name { get; set; } = "Unknown_Name";

    public int? NextUpgradeCost { get; set; }

    public TimeSpan? NextUpgradeDuration { get; set; }

    public int NumberOnIsland { get; set; } = -1;

    public Resource Offer { get; set; }

    public bool Owned { get; set; }

    public int RelationID { get; set; } = -1;

    public float TradeRatio { get; set; }

    #endregion

    #region | Public methods |

    /// <summary>
    /// Overwrites every relation field, including nulls, so an update with no ExpansionAt clears an
    /// earlier one; Name, Island, Demand and Offer are left as they are.
    /// </summary>
    public void ApplyRelation(VillageRelation relation)
    {
        RelationID = relation.RelationId;
        ExpansionStage = relation.ExpansionStage;
        TradeRatio = relation.TradeRatio;
        Owned = relation.IsOwned;
        IsLocked = relation.IsLocked;
        ExpansionAt = relation.ExpansionAt;
        NextUpgradeCost = relation.NextUpgradeCost;
        NextUpgradeDuration = relation.NextUpgradeDuration;
        LootAvailableAt = relation.LootAvailableAt;
        LastLootedAt = relation.LastLootedAt;
    }

    public override string ToString() => $"{Name} @ {Island}";

    #endregion
}
