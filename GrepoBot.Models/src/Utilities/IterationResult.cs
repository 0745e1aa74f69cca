/*
 * Result of one loop iteration: delay before the next run, summary, and a stop flag; Stop uses
 * zero delay.
 */
namespace GrepoBot.Models.Utilities;

using System;

public record IterationResult(TimeSpan WaitDelay, string Summary = "", bool ShouldStop = false)
{
    public static IterationResult Stop(string summary = "") 
        => new(TimeSpan.Zero, summary, true);
    
    public static IterationResult Wait(TimeSpan delay, string summary = "") 
        => new(delay, summary);
}
