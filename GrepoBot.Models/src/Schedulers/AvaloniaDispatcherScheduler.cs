/*
 * Runs Rx scheduled work on Avalonia's UI thread: a zero or negative due time posts the action to
 * the dispatcher queue, and a positive one starts a one-shot dispatcher timer.
 */
namespace GrepoBot.Models.Schedulers;

using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia.Threading;

public class AvaloniaDispatcherScheduler : LocalScheduler
{
    public static readonly AvaloniaDispatcherScheduler Instance = new();

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, 
        Func<IScheduler, TState, IDisposable> action)
    {
        // Disposing the returned handle before the callback fires makes the checks below skip the
        // action; once the action runs, its own disposable is stored here.
        var disposable = new SingleAssignmentDisposable();

        if (dueTime <= TimeSpan.Zero)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!disposable.IsDisposed)
                    disposable.Disposable = action(this, state);
            });
        }
        else
        {
            DispatcherTimer.RunOnce(() =>
            {
                if (!disposable.IsDisposed)
                    disposable.Disposable = action(this, state);
            }, dueTime);
        }

        return disposable;
    }
}
