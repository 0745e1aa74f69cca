/*
 * Keeps two observable lists of building orders: a bot-side queue that callers fill with Enqueue
 * and empty with Clear, and a mirror of the orders already queued in the game, which is only ever
 * replaced as a whole. The constructor subscribes to each list's change stream and re-raises
 * property-changed notifications for the derived head and emptiness properties, so bindings
 * refresh whenever either list changes. IsInGameFull is a plain flag set from outside and raises
 * no notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using GrepoBot.Models.Entities;
using ReactiveUI;

namespace GrepoBot.Models.Bot;

public class BuildingQueue : ReactiveObject
{
    public SourceList<BuildingOrder> BotBuildingOrders { get; } = new();

    /// <summary>
    /// The head of the queue is the first item, and it is null while the list is empty.
    /// </summary>
    public BuildingOrder? CurrentBotOrder => BotBuildingOrders.Items.FirstOrDefault();

    public SourceList<BuildingOrder> InGameBuildingOrders { get; } = new();

    public BuildingOrder? CurrentInGameOrder => InGameBuildingOrders.Items.FirstOrDefault();

    public bool IsBotQueueEmpty => BotBuildingOrders.Count == 0;

    public bool IsInGameFull { get; set; }

    public BuildingQueue()
    {
        InGameBuildingOrders.Connect()
            .Subscribe(_ => { this.RaisePropertyChanged(nameof(CurrentInGameOrder)); });
        BotBuildingOrders.Connect()
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(CurrentBotOrder));
                this.RaisePropertyChanged(nameof(IsBotQueueEmpty));
            });
    }

    public void Clear()
    {
        BotBuildingOrders.Clear();
    }

    public void Enqueue(BuildingOrder buildingOrder)
    {
        BotBuildingOrders.Add(buildingOrder);
    }

    public void ReplaceInGameOrders(IEnumerable<BuildingOrder> orders)
    {
        // Edit batches the clear and the refill into one change set, so subscribers get one
        // notification instead of first seeing an empty list.
        InGameBuildingOrders.Edit(list =>
        {
            list.Clear();
            list.AddRange(orders);
        });
    }
}
