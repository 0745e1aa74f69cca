namespace GrepoBot.Models.Abstractions;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GrepoBot.Models.Utilities;

public interface IBanditCampManager : INotifyPropertyChanged
{
    /// <summary>
    /// Unlike the other managers, these counters have public setters, so code outside the manager
    /// can overwrite them.
    /// </summary>
    int CurrentBattlePoints { get; set; }
    int CurrentStage { get; set; }
    bool IsBusy { get; }
    bool IsRunning { get; }
    DateTime? NextIterationAt { get; }
    IObservable<BotNotification> Notifications { get; }

    int SuccessfulStagesToday { get; set; }
    int TotalBattlePointsToday { get; set; }
    int TotalStagesCleared { get; set; }
    Task InitializeAsync();
    Task RefreshDataAsync();
    void Start();
    void Stop();
    void Toggle();
}
