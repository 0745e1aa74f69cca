/*
 * Inclusive range of time spans, with both bounds also exposed in whole seconds for picking random
 * delays.
 */
namespace GrepoBot.Models.Utilities;

using System;

public class TimeSpanRange
{
    public TimeSpan LowerBound { get; private set; }
    public int Max => (int)UpperBound.TotalSeconds;
    public int Min => (int)LowerBound.TotalSeconds;
    public TimeSpan UpperBound { get; private set; }

    public TimeSpanRange(TimeSpan lowerBound, TimeSpan upperBound)
    {
        if (lowerBound > upperBound)
            throw new ArgumentException("Lower bound must be less than or equal to upper bound");

        LowerBound = lowerBound;
        UpperBound = upperBound;
    }

    /// <summary>
    /// Random.Next excludes its upper value, so 10 s to 20 s yields 10 to 19; equal bounds return
    /// Min.
    /// </summary>
    public int GetRandom(Random random) 
        => random.Next(Min, Max);

    public bool IsWithinRange(TimeSpan timeSpan) 
        => timeSpan >= LowerBound && timeSpan <= UpperBound;

    public void SetRange(TimeSpan lower, TimeSpan upper)
    {
        LowerBound = lower;
        UpperBound = upper;
    }
}
