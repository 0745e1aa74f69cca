namespace GrepoBot.Models.Bot;

using System;

public record CultureProgress
{
    public const int POINTS_PER_CELEBRATION = 1;

    public int Current { get; private init; }
    /// <summary>
    /// A Needed of zero means there is no next level. Remaining and Overflow are then 0, and both
    /// percentages report 100.
    /// </summary>
    public bool HasNextLevel => Needed > 0;
    public bool IsLevelReached => Remaining == 0;
    /// <summary>
    /// True only while the level is still short now but the pending celebrations would close the
    /// gap.
    /// </summary>
    public bool IsLevelReachedWithPending => !IsLevelReached && RemainingAfterPending == 0;
    public int Needed { get; private init; }
    /// <summary>
    /// Each running celebration counts as one pending point. For example, Current 98, Pending 3 and
    /// Needed 100 give Overflow 1, Remaining 2 and RemainingAfterPending 0.
    /// </summary>
    public int Overflow => HasNextLevel ? ClampToInt((long)Current + Pending - Needed) : 0;
    public int Pending { get; private init; }
    public double Percent => ToPercent(Current);
    public double PercentWithPending => ToPercent((long)Current + Pending);

    public int Remaining => HasNextLevel ? ClampToInt(Needed - (long)Current) : 0;
    public int RemainingAfterPending => ClampToInt((long)Remaining - Pending);

    /// <summary>
    /// Returns null when either count is unknown; negative counts are raised to zero before the
    /// progress is built.
    /// </summary>
    public static CultureProgress? Create(int? current, int? needed, int runningCelebrations)
    {
        if (current is null || needed is null)
            return null;

        return new CultureProgress
        {
            Current = Math.Max(0, current.Value),
            Needed = Math.Max(0, needed.Value),
            Pending = ClampToInt(Math.Max(0, runningCelebrations)),
        };
    }

    public static CultureProgress? FromOverview(CultureOverview overview)
        => Create(overview.CulturePoints, overview.CulturePointsForNextLevel, overview.RunningCelebrations.Count);

    private static int ClampToInt(long value) => (int)Math.Clamp(value, 0, int.MaxValue);

    private double ToPercent(long points)
    {
        if (!HasNextLevel)
            return 100d;

        return Math.Clamp(points * 100d / Needed, 0d, 100d);
    }
}
