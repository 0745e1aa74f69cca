// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia;
using Avalonia.Controls;
using SukiUI.Enums;

namespace SukiUI.Controls;

/// <summary>
/// The main window. The background settings are kept but the background is drawn plain (SukiBackground).
/// Dialog and toast hosts go into the window's content, above the page (e.g. last children of its root Grid).
/// </summary>
public class SukiWindow : Window
{
    public static readonly StyledProperty<bool> BackgroundAnimationEnabledProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(BackgroundAnimationEnabled));

    public static readonly StyledProperty<SukiBackgroundStyle> BackgroundStyleProperty =
        AvaloniaProperty.Register<SukiWindow, SukiBackgroundStyle>(nameof(BackgroundStyle), SukiBackgroundStyle.Bubble);

    public static readonly StyledProperty<bool> BackgroundTransitionsEnabledProperty =
        AvaloniaProperty.Register<SukiWindow, bool>(nameof(BackgroundTransitionsEnabled));

    // Window styles itself as Window; this lets the theme's SukiWindow style reach subclasses too.
    protected override Type StyleKeyOverride => typeof(SukiWindow);

    public bool BackgroundAnimationEnabled
    {
        get => GetValue(BackgroundAnimationEnabledProperty);
        set => SetValue(BackgroundAnimationEnabledProperty, value);
    }

    public SukiBackgroundStyle BackgroundStyle
    {
        get => GetValue(BackgroundStyleProperty);
        set => SetValue(BackgroundStyleProperty, value);
    }

    public bool BackgroundTransitionsEnabled
    {
        get => GetValue(BackgroundTransitionsEnabledProperty);
        set => SetValue(BackgroundTransitionsEnabledProperty, value);
    }
}
