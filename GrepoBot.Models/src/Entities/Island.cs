/*
 * Represents one map island with fixed coordinates and resource types, and keeps two live lists
 * over the owning player's caches: its towns sorted by FarmingOrder and its owned villages. Both
 * lists are fed by DynamicData pipelines built in the constructor and are changed on the Avalonia
 * dispatcher, so bound controls see updates on the UI thread. The pipelines stay subscribed until
 * Dispose, which the Player's island cache calls when an island is removed. When no custom name is
 * given, Name falls back to a label built from ID and coordinates.
 */
using DynamicData;
using DynamicData.Binding;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Schedulers;
using ReactiveUI;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;

namespace GrepoBot.Models.Entities;

public class Island : ReactiveObject, IDisposable
{
    private const string DEFAULT_NAME = "Island";

    public int ID { get; }
    public int IslandType { get; }
    public bool IsRock { get; }

    public string Name
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public Resource Plenty { get; set; }
    public Resource Rare { get; set; }

    public int SeaID { get; }
    public int X { get; }
    public int Y { get; }

    public ObservableCollectionExtended<Village> OwnedVillages { get; } = [];
    public ObservableCollectionExtended<Town> Towns { get; } = [];
    
    private readonly CompositeDisposable _subscriptions = [];

    public Island(Player player, int id, int x, int y, int seaId, int islandType, bool isRock, Resource rare, Resource plenty, string customName)
    {
        ID = id;
        X = x;
        Y = y;
        SeaID = seaId;
        IslandType = islandType;
        IsRock = isRock;
        Rare = rare;
        Plenty = plenty;

        UpdateCustomName(customName);

        // Towns must match both the island ID and the coordinates. AutoRefresh re-sorts when a
        // town's FarmingOrder changes, and towns with no order sort as 0. A batch of more than 100
        // changes resets the bound list instead of applying each move.
        _subscriptions.Add(player.Towns.Connect()
            .Filter(town => town.Island.ID == ID && HasSameCoordinates(town))
            .AutoRefresh(town => town.FarmingOrder)
            .SortBy(town => town.FarmingOrder ?? 0, resetThreshold: 100)
            .ObserveOn(AvaloniaDispatcherScheduler.Instance)
            .Bind(Towns)
            .Subscribe());

        // The Owned filter is checked when the cache adds or updates a village; a village becomes
        // visible here only while it is flagged as owned.
        _subscriptions.Add(player.Villages.Connect()
            .Filter(village => village.Island.ID == ID && village.Owned)
            .ObserveOn(AvaloniaDispatcherScheduler.Instance)
            .Bind(OwnedVillages, BindingOptions.DefaultResetThreshold)
            .Subscribe());
    }

    public void Dispose()
    {
        _subscriptions.Dispose();
    }

    public override bool Equals(object? obj)
    {
        // Equality needs a matching ID and matching coordinates. GetHashCode combines the same
        // three values, so equal islands hash alike.
        return obj is Island island && ID == island.ID && HasSameCoordinates(island);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ID, X, Y);
    }

    public bool HasSameCoordinates(Island other)
    {
        return X == other.X && Y == other.Y;
    }

    public bool HasSameCoordinates(Town town)
    {
        return X == town.Island.X && Y == town.Island.Y;
    }

    public override string ToString() => Name;

    /// <summary>
    /// Null or empty input gives the default label, so island 7 at (480, 512) is named "Island 7 @
    /// [480, 512]".
    /// </summary>
    public void UpdateCustomName(string newIslandName)
        => Name = !string.IsNullOrEmpty(newIslandName) ? newIslandName : GetFormattedDefaultName();

    private string GetFormattedDefaultName() => $"{DEFAULT_NAME} {ID} @ [{X}, {Y}]";
}
