namespace GrepoBot.Models.Abstractions;

using System;
using GrepoBot.Models.Utilities;

/// <summary>
/// The contract for the auto-complete loop, which is controlled through Start, Stop and Toggle and
/// exposes read-only counters.
/// </summary>
public interface IAutoCompleteManager
{
    int CompletedOrders { get; }
    bool IsBusy { get; }
    bool IsRunning { get; }
    DateTime? NextIterationAt { get; }
    IObservable<BotNotification> Notifications { get; }
    TimeSpan TimeSaved { get; }
    void Start();
    void Stop();
    void Toggle();
}
