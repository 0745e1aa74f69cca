using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GrepoBot.Lang;
using GrepoBot.Models.Settings;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace GrepoBot.Client.Pages.ConsolePage;

public partial class ConsoleView : UserControl
{
    /// <summary>
    /// This is the model currently wired to this view. It is kept so its handlers can be detached
    /// when the DataContext changes.
    /// </summary>
    private ConsoleModel? _consoleModel;

    public ConsoleView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
        DataContextChanged += OnDataContextChanged;
        ApplyViewModeLayout();
    }

    /// <summary>
    /// Re-attaching to the visual tree re-pins the list to the tail.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _consoleModel?.ScrollToTail();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // If the list box is not found, nothing is detached or attached.
        if (this.FindControl<ListBox>("ConsoleListBox") is not { } listBox) return;

        // Handlers from the previous model are removed first, so a swapped DataContext no longer
        // drives this view.
        listBox.RemoveHandler(ScrollViewer.ScrollChangedEvent, ListBoxOnScrollChanged);
        if (_consoleModel is not null) _consoleModel.PropertyChanged -= OnModelPropertyChanged;
        if (_consoleModel?.Entries is not null) _consoleModel.Entries.CollectionChanged -= OnEntriesCollectionChanged;

        // A DataContext that is not a ConsoleModel yields null, and then nothing is attached.
        _consoleModel = DataContext as ConsoleModel;

        if (this.FindControl<ListBox>("ConsoleListBox") is not { } filteredListBox) return;
        if (_consoleModel is null) return;

        _consoleModel.PropertyChanged += OnModelPropertyChanged;

        StateManager.ControllerSettings.PropertyChanged += (_, evt) =>
        {
            if (evt.PropertyName == nameof(ApplicationStateModel.ViewMode)) ApplyViewModeLayout();
        };

        ApplyViewModeLayout();

        if (_consoleModel.Entries is { } entries)
            entries.CollectionChanged += OnEntriesCollectionChanged;

        filteredListBox.AddHandler(ScrollViewer.ScrollChangedEvent, ListBoxOnScrollChanged);

        // This is posted at Loaded priority so the scroll runs after layout has measured the new
        // items.
        Dispatcher.UIThread.Post(
            () => _consoleModel.ScrollToTail(),
            DispatcherPriority.Loaded);
    }

    private void ApplyViewModeLayout()
    {
        // The method returns unchanged unless the DataContext is an ApplicationStateModel whose
        // ViewMode resolves to an application resource. That resource's string selects the case.
        if (DataContext is ApplicationStateModel state == false ||
            Avalonia.Application.Current!.TryGetResource(state.ViewMode, null, out var resource) == false) return;

        var viewMode = resource?.ToString();

        switch (viewMode)
        {
            case DashboardViewMode.Professional:
                ButtonToggleAutoScroll.IsVisible =
                    ButtonOpenLogsFolder.IsVisible =
                    ButtonOpenLogFile.IsVisible = PanelHeaderActions.IsVisible = false;
                ButtonCopyAll.IsVisible = ButtonClear.IsVisible = CategoryFilterComboBox.IsVisible =
                    BorderConsoleIcon.IsVisible = false;
                left =
                    middle =
                    right =
                        "*";
                break;
            case DashboardViewMode.Hybrid:
                ButtonToggleAutoScroll.IsVisible =
                    ButtonOpenLogsFolder.IsVisible =
                    ButtonOpenLogFile.IsVisible =
                        PanelHeaderActions.IsVisible =
                            ButtonCopyAll.IsVisible =
                                ButtonClear.IsVisible =
                                    CategoryFilterComboBox.IsVisible =
                                        BorderConsoleIcon.IsVisible = true;
                left = "Auto";
                middle = "Auto";
                right = "Auto";
                break;
            case DashboardViewMode.Advanced:
            // Unknown or null view modes get the Advanced layout.
            default:
                ButtonToggleAutoScroll.IsVisible =
                    ButtonOpenLogsFolder.IsVisible =
                    ButtonOpenLogFile.IsVisible =
                        PanelHeaderActions.IsVisible =
                            ButtonCopyAll.IsVisible =
                                ButtonClear.IsVisible =
                                    CategoryFilterComboBox.IsVisible =
                                        BorderConsoleIcon.IsVisible = true;
                left = "*";
                middle = "*";
                right = "*";
                break;
        }
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to AutoScrollEnabled trigger a scroll.
        if (e.PropertyName is not nameof(ConsoleModel.AutoScrollEnabled)) return;
        _consoleModel?.ScrollToTail();
    }

    private void OnEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // This is posted at Loaded priority so ScrollToTail runs after the ListBox has laid out
        // the changed items.
        Dispatcher.UIThread.Post(() =>
        {
            _consoleModel?.ScrollToTail();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Empty means the content fits in the viewport, Pinned means the viewport reaches the bottom,
    /// and Scrolling covers everything else.
    /// </summary>
    private enum ListBoxState { Empty, Scrolling, Pinned }

    /// <summary>
    /// This is set while the deferred re-pin below is queued. Scroll events, including those raised
    /// by that scroll, are ignored until it runs.
    /// </summary>
    private bool _pendingStateChange;

    private void ListBoxOnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (ConsoleListBox is null) return;

        if (ConsoleListBox.Scroll is not ScrollViewer scrollViewer) return;

        if (_pendingStateChange is not false) return;


        // A non-zero ExtentDelta means the content height changed, for example when entries are
        // added or removed. The list jumps to the end and the counter badge pulses.
        if (e.ExtentDelta != new Vector(0, 0))
        {
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                ScrollConsoleLogToEnd(scrollViewer);

                // The scales start at 2 and 3 and are set back to 1 only after the transitions are
                // attached, so the shrink is animated. Only ScaleY has a transition, so ScaleX
                // snaps straight to 1.
                BorderCounterBadge.RenderTransform = new ScaleTransform(2, 2);
                LabelCounter.RenderTransform = new ScaleTransform(3, 3);

                ((ScaleTransform)LabelCounter.RenderTransform).Transitions = new Transitions
                {
                    new DoubleTransition()
                    {
                        Property = ScaleTransform.ScaleYProperty,
                        Duration = TimeSpan.FromMilliseconds(800),
                        Easing = new QuarticEaseOut()
                    }
                };

                ((ScaleTransform)BorderCounterBadge.RenderTransform).Transitions = new Transitions
                {
                    new DoubleTransition()
                    {
                        Property = ScaleTransform.ScaleYProperty,
                        Duration = TimeSpan.FromMilliseconds(1300),
                        Easing = new QuarticEaseOut()
                    }
                };

                ((ScaleTransform)BorderCounterBadge.RenderTransform).ScaleX =
                    ((ScaleTransform)BorderCounterBadge.RenderTransform).ScaleY = 1;
                ((ScaleTransform)LabelCounter.RenderTransform).ScaleX =
                    ((ScaleTransform)LabelCounter.RenderTransform).ScaleY = 1;
            });
        }


        // The 0.5 px tolerance absorbs sub-pixel rounding. With an extent of 400 and a viewport of
        // 399.7, the list counts as empty.
        var isEmpty = scrollViewer.Extent.Height <= scrollViewer.Viewport.Height + 0.5;
        // With an extent of 1000, a viewport of 300 and an offset of 699.6, the sum is 999.6,
        // which is at least 999.5, so the view counts as at the bottom.
        var atBottom = scrollViewer.Offset.Y + scrollViewer.Viewport.Height >=
                       scrollViewer.Extent.Height - 0.5;

        // This is true whenever the content overflows and the view sits above the bottom.
        var fromEmptyToScrolling = isEmpty is false && atBottom is false;

        ListBoxState newState;

        if (isEmpty)
            newState = ListBoxState.Empty;
        else if (atBottom)
            newState = ListBoxState.Pinned;
        else
            newState = ListBoxState.Scrolling;

        // That case is forced to Pinned, so the view is scrolled back to the end, inertia is
        // turned off and the counter blinks.
        if (fromEmptyToScrolling)
        {
            newState = ListBoxState.Pinned;
            _pendingStateChange = true;

            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                ScrollConsoleLogToEnd(scrollViewer);
                scrollViewer.IsScrollInertiaEnabled = false;

                // Each animation alternates opacity between 0.5 and 1 over 12 one-second
                // iterations, which is 12 s in total.
                var anim = new Avalonia.Animation.Animation
                {
                    Duration = TimeSpan.FromMilliseconds(1000),
                    Children =
                    {
                        new Avalonia.Animation.KeyFrame
                        {
                            Cue = new Avalonia.Animation.Cue(1.0d),
                            Setters =
                            {
                                new Avalonia.Styling.Setter(OpacityProperty, 1d)
                            }
                        },
                        new Avalonia.Animation.KeyFrame
                        {
                            Cue = new Avalonia.Animation.Cue(0.0d),
                            Setters =
                            {
                                new Avalonia.Styling.Setter(OpacityProperty, 0.5d)
                            }
                        }
                    },
                    IterationCount = new IterationCount(12),
                    PlaybackDirection = Avalonia.Animation.PlaybackDirection.Alternate
                };


                var anim2 = new Avalonia.Animation.Animation
                {
                    Duration = TimeSpan.FromMilliseconds(1000),
                    Children =
                    {
                        new Avalonia.Animation.KeyFrame
                        {
                            Cue = new Avalonia.Animation.Cue(1.0d),
                            Setters =
                            {
                                new Avalonia.Styling.Setter(OpacityProperty, 1d)
                            }
                        },
                        new Avalonia.Animation.KeyFrame
                        {
                            Cue = new Avalonia.Animation.Cue(0.0d),
                            Setters =
                            {
                                new Avalonia.Styling.Setter(OpacityProperty, 0.5d)
                            }
                        }
                    },
                    IterationCount = new IterationCount(12),
                    PlaybackDirection = Avalonia.Animation.PlaybackDirection.Alternate
                };

                // The badge starts only after the label run completes plus a further 500 × 12 =
                // 6000 ms. It is invoked through the UI dispatcher because the continuation is not
                // bound to the UI thread.
                _ = anim2.RunAsync(LabelCounter).ContinueWith(async t =>
                {
                    await Task.Yield();
                    await Task.Delay(500 * 12);
                    await Dispatcher.UIThread.InvokeAsync(() => anim.RunAsync(BorderCounterBadge));
                });
                
                // The pending flag is cleared only after the scroll to the end has been issued.
                IsAtBottom = true;
                _pendingStateChange = false;
            });
        }

        if (IsAtBottom && newState == ListBoxState.Pinned)
            return;

        // In the forced case newState is already Pinned, so IsAtBottom becomes true here before
        // the deferred scroll runs.
        IsAtBottom = newState == ListBoxState.Pinned;
    }
}
