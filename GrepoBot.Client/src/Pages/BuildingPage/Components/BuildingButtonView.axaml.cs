using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using GrepoBot.Client.Pages.BuildingPage.Helpers;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Client.Pages.BuildingPage.Components;

/// <summary>
/// One building of the town: its picture, name and level. A click asks for an upgrade, the small
/// button for a tear-down, through the bubbling <see cref="BuildingRequestedEvent"/>.
/// </summary>
public partial class BuildingButtonView : UserControl
{
    public static readonly StyledProperty<Building?> BuildingProperty =
        AvaloniaProperty.Register<BuildingButtonView, Building?>(nameof(Building));

    public static readonly StyledProperty<IImage?> ImageSourceProperty =
        AvaloniaProperty.Register<BuildingButtonView, IImage?>(nameof(ImageSource));

    public static readonly RoutedEvent<BuildingUpgradeRequestedEventArgs> BuildingRequestedEvent =
        RoutedEvent.Register<BuildingButtonView, BuildingUpgradeRequestedEventArgs>("BuildingRequested", RoutingStrategies.Bubble);

    public BuildingButtonView()
    {
        InitializeComponent();
    }

    public Building? Building
    {
        get => GetValue(BuildingProperty);
        set => SetValue(BuildingProperty, value);
    }

    public IImage? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    private void UpgradeButton_OnClick(object? sender, RoutedEventArgs e) => Request(UpgradeType.Upgrade, e);

    private void DowngradeButton_OnClick(object? sender, RoutedEventArgs e) => Request(UpgradeType.Downgrade, e);

    private void Request(UpgradeType upgradeType, RoutedEventArgs e)
    {
        // Handled, so the tear-down button's click does not also reach the upgrade button.
        e.Handled = true;
        if (Building is { } building)
            RaiseEvent(new BuildingUpgradeRequestedEventArgs(BuildingRequestedEvent, building, upgradeType));
    }
}
