namespace GrepoBot.Models.Bot;

using System;
using GrepoBot.Models.Entities;

public record TownHidePlan(Town Town, int Level, int Stored, int? Capacity, int Silver, int ToStore, HideTownStatus Status)
{
    /// <summary>
    /// Null when the capacity is unlimited or zero, and capped at 1 when Stored exceeds Capacity,
    /// so 1500 of 1000 gives 1.
    /// </summary>
    public double? FillRatio => Capacity is > 0 ? Math.Min(1d, (double)Stored / Capacity.Value) : null;
}
