namespace GrepoBot.Models.Abstractions;

using System;
using System.Threading.Tasks;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Utilities;

public interface IVillageUpgradeManager
{
    int CompletedActions { get; }
    bool IsRunning { get; }
    DateTime? NextIterationAt { get; }
    IObservable<BotNotification> Notifications { get; }
    Task<VillageUpgradePlan> CreatePlanAsync();
    void Start();
    void Stop();
}
