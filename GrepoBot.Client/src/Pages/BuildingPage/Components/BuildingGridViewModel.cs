/*
 * Shows a town's buildings in a grid and keeps each building's bot-desired level in step with the
 * town's building queue. Assigning a town through the Town property or ChangeTown drops the old
 * queue subscription, shows or hides the grid, and subscribes to the new town's order lists. Any
 * change to either list then recalculates desired levels on the UI dispatcher and re-raises every
 * per-building property. The per-building properties are computed lookups, so they only refresh
 * when that notification runs.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Collections;
using GrepoBot.Client.Common;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Schedulers;
using ReactiveUI;

namespace GrepoBot.Client.Pages.BuildingPage.Components;

public class BuildingGridViewModel : ViewModelBase
{
    /// <summary>
    /// Held only while the current town has a building queue, and disposed before every town
    /// change.
    /// </summary>
    private IDisposable? _queueSubscription;
    private bool _isVisible;
    private Town? _town;

    public Building? AcademyBuilding => GetBuildingByType(BuildingType.Academy);
    public Building? BarracksBuilding => GetBuildingByType(BuildingType.Barracks);
    public AvaloniaDictionary<BuildingType, Building>? Buildings => Town?.Buildings;
    public Building? DocksBuilding => GetBuildingByType(BuildingType.Docks);
    public Building? FarmBuilding => GetBuildingByType(BuildingType.Farm);
    public Building? HideBuilding => GetBuildingByType(BuildingType.Hide);
    public Building? IronerBuilding => GetBuildingByType(BuildingType.Ironer);
    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }
    public Building? LumberBuilding => GetBuildingByType(BuildingType.Lumber);
    public Building? MainBuilding => GetBuildingByType(BuildingType.Main);
    public Building? MarketBuilding => GetBuildingByType(BuildingType.Market);
    public Building? StonerBuilding => GetBuildingByType(BuildingType.Stoner);
    public Building? StorageBuilding => GetBuildingByType(BuildingType.Storage);
    public Building? TempleBuilding => GetBuildingByType(BuildingType.Temple);
    public Town? Town
    {
        get => _town;
        set
        {
            // Runs first, even when the same town is reassigned, so the previous town's queue can
            // no longer trigger recalculation here; the setter then subscribes again.
            UnsubscribeFromQueueEvents();
            this.RaiseAndSetIfChanged(ref _town, value);
            
            IsVisible = _town is not null;
            
            if (_town is not null)
            {
                SubscribeToQueueEvents();
                UpdateBuildingLevels();
            }
            
            // Also runs when the town becomes null, so bindings to the computed building
            // properties clear.
            NotifyBuildingChanges();
        }
    }
    
    public Building? WallBuilding => GetBuildingByType(BuildingType.Wall);

    /// <summary>
    /// Passing null leaves the grid hidden until a town is supplied.
    /// </summary>
    public BuildingGridViewModel() : this(null)
    {
    }

    public BuildingGridViewModel(Town? town)
    {
        ChangeTown(town);
    }

    public void ChangeTown(Town? town)
    {
        Town = town;
    }

    private Building? GetBuildingByType(BuildingType buildingType)
    {
        // Gives null when there is no town, the town has no building map, or that type is missing
        // from it.
        return Town?.Buildings?.TryGetValue(buildingType, out var building) == true ? building : null;
    }

    private void NotifyBuildingChanges()
    {
        this.RaisePropertyChanged(nameof(MainBuilding));
        this.RaisePropertyChanged(nameof(LumberBuilding));
        this.RaisePropertyChanged(nameof(FarmBuilding));
        this.RaisePropertyChanged(nameof(StonerBuilding));
        this.RaisePropertyChanged(nameof(StorageBuilding));
        this.RaisePropertyChanged(nameof(IronerBuilding));
        this.RaisePropertyChanged(nameof(BarracksBuilding));
        this.RaisePropertyChanged(nameof(TempleBuilding));
        this.RaisePropertyChanged(nameof(MarketBuilding));
        this.RaisePropertyChanged(nameof(DocksBuilding));
        this.RaisePropertyChanged(nameof(AcademyBuilding));
        this.RaisePropertyChanged(nameof(WallBuilding));
        this.RaisePropertyChanged(nameof(HideBuilding));
    }

    private void OnQueueChanged()
    {
        UpdateBuildingLevels();
        NotifyBuildingChanges();
    }

    private void SubscribeToQueueEvents()
    {
        if (Town?.BuildingQueue == null) return;

        // A change to either list, bot or in-game, triggers recalculation, but both are mapped to
        // the same signal. The callback is moved onto the Avalonia dispatcher because it updates
        // bound models. With no queue, nothing is subscribed.
        _queueSubscription = Observable.Merge(
            Town.BuildingQueue.BotBuildingOrders.Connect().Select(_ => true),
            Town.BuildingQueue.InGameBuildingOrders.Connect().Select(_ => true)
        )
        .ObserveOn(AvaloniaDispatcherScheduler.Instance)
        .Subscribe(_ => OnQueueChanged());
    }

    private void UnsubscribeFromQueueEvents()
    {
        _queueSubscription?.Dispose();
        _queueSubscription = null;
    }

    private void UpdateBuildingLevels()
    {
        // Without a building map there are no levels to adjust.
        if (Town?.Buildings == null) return;

        foreach (var (type, building) in Town.Buildings)
        {
            if (building != null)
            {
                // Count how many times this building type appears in upgrade orders
                var upgradeOrderCount = Town.BuildingQueue?.BotBuildingOrders.Items.Count(o => o.Building == type && o.UpgradeType == UpgradeType.Upgrade) ?? 0;
                var downgradeOrderCount = Town.BuildingQueue?.BotBuildingOrders.Items.Count(o => o.Building == type && o.UpgradeType == UpgradeType.Downgrade) ?? 0;
                var levelChange = upgradeOrderCount - downgradeOrderCount;
                
                // Only bot orders are counted. For example, level 5 with three upgrade orders and
                // one downgrade order gives a desired level of 7. In-game orders only cause the
                // recalculation.
                building.DesiredLevelByBot = building.Level + levelChange;
            }
        }
    }
}
