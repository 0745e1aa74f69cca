/*
 * A page header control that exposes a running flag and two commands as Avalonia styled
 * properties, so a page can bind its manager's state and actions in XAML. The CLR properties only
 * read and write those styled values.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace GrepoBot.Client.Common.Controls;

/// <summary>
/// A page's top row for its manager: the running pill, a refresh button and a start/stop button.
/// </summary>
public partial class ManagerHeader : UserControl
{
    /// <summary>
    /// Defaults to false until a page binds it.
    /// </summary>
    public static readonly StyledProperty<bool> IsRunningProperty =
        AvaloniaProperty.Register<ManagerHeader, bool>(nameof(IsRunning));

    /// <summary>
    /// Both commands default to null, so an unbound header has no action behind its buttons.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ToggleCommandProperty =
        AvaloniaProperty.Register<ManagerHeader, ICommand?>(nameof(ToggleCommand));

    public static readonly StyledProperty<ICommand?> RefreshCommandProperty =
        AvaloniaProperty.Register<ManagerHeader, ICommand?>(nameof(RefreshCommand));

    public ManagerHeader()
    {
        InitializeComponent();
    }

    public bool IsRunning
    {
        get => GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    public ICommand? ToggleCommand
    {
        get => GetValue(ToggleCommandProperty);
        set => SetValue(ToggleCommandProperty, value);
    }

    public ICommand? RefreshCommand
    {
        get => GetValue(RefreshCommandProperty);
        set => SetValue(RefreshCommandProperty, value);
    }
}
