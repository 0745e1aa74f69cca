using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace GrepoBot.Client.Pages.ConsolePage;

public partial class ConsoleView : UserControl
{
    /// <summary>
    /// This is the view model currently wired to this view. It is kept so its handlers can be
    /// detached when the DataContext changes.
    /// </summary>
    private ConsoleViewModel? _consoleModel;

    /// <summary>
    /// True while the view shows the last entry, so new entries keep it there. Scrolling up clears
    /// it and scrolling back down to the end sets it again.
    /// </summary>
    private bool IsAtBottom { get; set; } = true;

    /// <summary>
    /// The state the last scroll event left, so the first overflow (Empty to Scrolling) is told
    /// apart from the user scrolling up.
    /// </summary>
    private ListBoxState _listBoxState = ListBoxState.Empty;

    public ConsoleView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttachedToVisualTree;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Re-attaching to the visual tree re-pins the list to the tail.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ScrollToTail();
    }

    /// <summary>
    /// Scrolls to the last entry while auto-scroll is on and the user has not scrolled up.
    /// </summary>
    private void ScrollToTail()
    {
        if (_consoleModel is { IsAutoScrollEnabled: true } && IsAtBottom && ConsoleListBox.Scroll is ScrollViewer scrollViewer)
            ScrollConsoleLogToEnd(scrollViewer);
    }

    private static void ScrollConsoleLogToEnd(ScrollViewer scrollViewer) => scrollViewer.ScrollToEnd();

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // If the list box is not found, nothing is detached or attached.
        if (this.FindControl<ListBox>("ConsoleListBox") is not { } listBox) return;

        // Handlers from the previous model are removed first, so a swapped DataContext no longer
        // drives this view.
        listBox.RemoveHandler(ScrollViewer.ScrollChangedEvent, ListBoxOnScrollChanged);
        if (_consoleModel is not null) _consoleModel.PropertyChanged -= OnModelPropertyChanged;
        if (_consoleModel?.DisplayedEntries is INotifyCollectionChanged oldEntries) oldEntries.CollectionChanged -= OnEntriesCollectionChanged;

        // A DataContext that is not a ConsoleViewModel yields null, and then nothing is attached.
        _consoleModel = DataContext as ConsoleViewModel;

        if (_consoleModel is null) return;

        _consoleModel.PropertyChanged += OnModelPropertyChanged;

        if (_consoleModel.DisplayedEntries is INotifyCollectionChanged entries)
            entries.CollectionChanged += OnEntriesCollectionChanged;

        listBox.AddHandler(ScrollViewer.ScrollChangedEvent, ListBoxOnScrollChanged);

        // This is posted at Loaded priority so the scroll runs after layout has measured the new
        // items.
        Dispatcher.UIThread.Post(
            ScrollToTail,
            DispatcherPriority.Loaded);
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to IsAutoScrollEnabled trigger a scroll; turning it on jumps to the end
        // even from a position the user scrolled up to.
        if (e.PropertyName is not nameof(ConsoleViewModel.IsAutoScrollEnabled)) return;
        IsAtBottom = true;
        ScrollToTail();
    }

    private void OnEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // This is posted at Loaded priority so ScrollToTail runs after the ListBox has laid out
        // the changed items.
        Dispatcher.UIThread.Post(ScrollToTail, DispatcherPriority.Loaded);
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
        // added or removed. The counter badge pulses, and the list jumps to the end if it follows
        // the tail; that is decided now, before the deferred scroll runs.
        var contentChanged = e.ExtentDelta != Vector.Zero;
        if (contentChanged)
        {
            var followTail = _consoleModel is { IsAutoScrollEnabled: true } && IsAtBottom;
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (followTail) ScrollConsoleLogToEnd(scrollViewer);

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

        ListBoxState newState;

        if (isEmpty)
            newState = ListBoxState.Empty;
        else if (atBottom)
            newState = ListBoxState.Pinned;
        else
            newState = ListBoxState.Scrolling;

        // This is true only when the content first overflows the viewport, not when the user
        // scrolls up later, and only while auto-scroll is on.
        var fromEmptyToScrolling = _listBoxState == ListBoxState.Empty && newState == ListBoxState.Scrolling &&
                                   _consoleModel is { IsAutoScrollEnabled: true };
        _listBoxState = newState;

        // That case is forced to Pinned, so the view is scrolled to the end, inertia is turned off
        // and the counter blinks.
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
                var badgeBlink = new Avalonia.Animation.Animation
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


                var labelBlink = new Avalonia.Animation.Animation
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
                _ = labelBlink.RunAsync(LabelCounter).ContinueWith(async t =>
                {
                    await Task.Yield();
                    await Task.Delay(500 * 12);
                    await Dispatcher.UIThread.InvokeAsync(() => badgeBlink.RunAsync(BorderCounterBadge));
                });
                
                // The pending flag is cleared only after the scroll to the end has been issued.
                IsAtBottom = true;
                _pendingStateChange = false;
            });
        }

        // New content alone moves nothing, so only a scroll by the user (or to the end) changes
        // whether the list follows the tail. In the forced case newState is already Pinned, so
        // IsAtBottom becomes true here before the deferred scroll runs.
        if (contentChanged && newState != ListBoxState.Pinned)
            return;

        IsAtBottom = newState != ListBoxState.Scrolling;
    }
}
