/*
 * Describes one queued construction order in a town: which building, what kind of upgrade, and
 * when it finishes, with DisplayName and ToString giving the same text.
 */
using GrepoBot.Models.Enums;
using System;

namespace GrepoBot.Models.Entities;

public class BuildingOrder
{
    public BuildingType Building { get; set; }
    public string DisplayName => $"{this.Building}, finished by {FinishedBy}";
    public DateTime FinishedBy { get; set; }
    public int ID { get; set; }
    public int TownId { get; set; }
    public UpgradeType UpgradeType { get; set; }

    public override string ToString() => $"{this.Building}, finished by {FinishedBy}";
}
