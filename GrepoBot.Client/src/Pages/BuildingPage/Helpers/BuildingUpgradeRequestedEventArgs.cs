/*
 * Routed event data pairing a Building with its requested UpgradeType, both set once in the
 * constructor and read-only afterwards.
 */
using Avalonia.Interactivity;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Pages.BuildingPage.Helpers;

public class BuildingUpgradeRequestedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The base receives the routed event, so these args must match the event being raised.
    /// </summary>
    public BuildingUpgradeRequestedEventArgs(RoutedEvent routedEvent, Building building, UpgradeType upgradeType)
        : base(routedEvent)
    {
        Building = building;
        UpgradeType = upgradeType;
    }

    public Building Building { get; }
    public UpgradeType UpgradeType { get; }
}
