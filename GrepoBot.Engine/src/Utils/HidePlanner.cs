using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;

namespace GrepoBot.Engine.Utils;

public static class HidePlanner
{
    public static HidePlan CreatePlan(IEnumerable<(Town Town, HideState Hide)> towns, HideConfiguration config) =>
        new() { Towns = towns.Select(town => PlanTown(town.Town, town.Hide, config)).ToList() };

    /// <summary>
    /// A town stores its silver above the reserve, up to the hide's free room, once that silver
    /// reaches the minimum amount. With a reserve of 1000 and a minimum of 1000, 1800 silver waits
    /// and 5000 silver stores 4000 (less if the hide has less room).
    /// </summary>
    public static TownHidePlan PlanTown(Town town, HideState hide, HideConfiguration config)
    {
        int spare = hide.Silver - config.SilverReserve;
        // A null capacity is an unlimited hide, which is never full.
        HideTownStatus status = hide.Level <= 0 ? HideTownStatus.NoHide
            : !config.IsTownEnabled(town.ID) ? HideTownStatus.Disabled
            : hide.Stored >= hide.Capacity ? HideTownStatus.Full
            : spare <= 0 || spare < config.MinimumAmount ? HideTownStatus.Waiting
            : HideTownStatus.Planned;
        int toStore = status == HideTownStatus.Planned ? Math.Min(spare, hide.Capacity - hide.Stored ?? int.MaxValue) : 0;

        return new TownHidePlan(town, hide.Level, hide.Stored, hide.Capacity, hide.Silver, toStore, status);
    }
}
