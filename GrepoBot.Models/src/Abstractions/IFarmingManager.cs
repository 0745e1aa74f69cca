namespace GrepoBot.Models.Abstractions;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GrepoBot.Models.Utilities;

/// <summary>
/// The counters and IsFarming raise PropertyChanged, so the farming page can bind to them.
/// </summary>
public interface IFarmingManager : INotifyPropertyChanged
{
    long FarmedToday { get; }
    bool IsFarming { get; }
    bool IsRunning { get; }
    DateTime? NextRunAt { get; }
    IObservable<BotNotification> Notifications { get; }
    int SuccessfulRuns { get; }
    long TotalFarmed { get; }

    /// <summary>
    /// Reads FarmedToday and TotalFarmed from the database.
    /// </summary>
    Task LoadFarmedAsync();

    void Start();
    void Stop();
}
