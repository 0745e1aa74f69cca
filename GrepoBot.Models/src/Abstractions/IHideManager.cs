namespace GrepoBot.Models.Abstractions;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Utilities;

/// <summary>
/// LastPlan and StoredThisSession raise PropertyChanged.
/// </summary>
public interface IHideManager : INotifyPropertyChanged
{
    bool IsBusy { get; }
    bool IsRunning { get; }
    HidePlan? LastPlan { get; }
    DateTime? NextIterationAt { get; }
    IObservable<BotNotification> Notifications { get; }
    long StoredThisSession { get; }
    Task RefreshAsync();
    void Start();
    void Stop();
}
