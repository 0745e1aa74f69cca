namespace GrepoBot.Models.Abstractions;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Utilities;

/// <summary>
/// LastPlan, StartedCelebrations and UsesCultureOverview raise PropertyChanged.
/// </summary>
public interface ICultureManager : INotifyPropertyChanged
{
    bool IsBusy { get; }
    bool IsRunning { get; }
    CulturePlan LastPlan { get; }
    DateTime? NextIterationAt { get; }
    IObservable<BotNotification> Notifications { get; }
    int StartedCelebrations { get; }
    bool UsesCultureOverview { get; }
    Task<CulturePlan> RefreshAsync();
    void Start();
    void Stop();
}
