namespace GrepoBot.Models.Bot;

using System.Collections.Generic;
using System.Linq;

public class HidePlan
{
    /// <summary>
    /// This list is rebuilt on every access, and TotalToStore filters the towns again each time it
    /// is read.
    /// </summary>
    public IReadOnlyList<TownHidePlan> PlannedTowns => Towns.Where(t => t.Status == HideTownStatus.Planned).ToList();

    public int TotalToStore => PlannedTowns.Sum(t => t.ToStore);

    /// <summary>
    /// The stored silver of all towns is summed as a long so a large total cannot overflow an int.
    /// </summary>
    public long TotalStored => Towns.Sum(t => (long)t.Stored);

    public IReadOnlyList<TownHidePlan> Towns { get; init; } = [];
    public int TownsWithHide => Towns.Count(t => t.Level > 0);
    /// <summary>
    /// A town with a null Capacity counts as an unlimited hide.
    /// </summary>
    public int UnlimitedHides => Towns.Count(t => t.Capacity is null);
}
