/*
 * Base for managers that repeat one unit of work in the background. Start takes the automation
 * lock, creates a cancellation source as the current run and fires RunAsync without awaiting it.
 * RunAsync calls the subclass's ExecuteIterationAsync and waits each result's delay until a stop
 * result, a cancellation or an error. SetStopped is reached from Stop or from the end of RunAsync
 * and resets the state only for the current run. Every report goes through Publish to the
 * Notifications stream, carrying the running state and next run time.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Runs <see cref="ExecuteIterationAsync"/> in a loop, waiting each result's delay in between,
/// until the result asks to stop or <see cref="Stop"/> is called. Notifications: State when the
/// running state changes, Progress for activity and for each finished iteration (then
/// <see cref="NextIterationAt"/> is set), and Info/Success/Warning/Error for reports.
/// </summary>
public abstract class ManagerBase(ILogger logger) : ReactiveObject
{
    protected readonly ILogger _logger = logger;

    private readonly Subject<BotNotification> _notifications = new();
    /// <summary>
    /// The current run's source, null while stopped; comparing a run against it tells a stale run
    /// from the current one.
    /// </summary>
    private CancellationTokenSource? _run;

    public bool IsRunning { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool IsBusy { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public DateTime? NextIterationAt { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public IObservable<BotNotification> Notifications => _notifications.AsObservable();

    protected virtual string? CurrentAction { get; set; }

    private string ManagerName => GetType().Name;

    /// <summary>
    /// While the automation lock is held the start is deferred and runs when it is released.
    /// </summary>
    public void Start()
    {
        if (IsRunning)
            return;

        // When the lock is refused, Start itself is handed over to be called on release, so
        // IsRunning stays false until then.
        if (!AutomationLock.Instance.TryEnter(this, Start))
        {
            _logger.Info($"{ManagerName} starts once automation is unlocked.", callerFilePath: ManagerName);
            return;
        }

        var run = new CancellationTokenSource();
        _run = run;
        IsRunning = true;
        _logger.Info($"{ManagerName} started.", callerFilePath: ManagerName);
        Publish(BotNotificationType.State);
        // The task is discarded because RunAsync catches its own exceptions and always calls
        // SetStopped in its finally block.
        _ = RunAsync(run);
    }

    public void Stop()
    {
        // Stop ends the run with an empty summary; the loop then sees the cancellation, and its
        // own later SetStopped call finds _run already null and does nothing.
        if (_run is { } run)
            SetStopped(run, string.Empty);
    }

    public void Toggle()
    {
        if (IsRunning)
            Stop();
        else
            Start();
    }

    protected abstract Task<IterationResult> ExecuteIterationAsync(CancellationToken ct);

    /// <summary>
    /// A null progress is published as -1 (indeterminate).
    /// </summary>
    protected void ReportActivity(string action, string message, int? progress = null)
    {
        CurrentAction = action;
        Publish(BotNotificationType.Progress, message, progress ?? -1, action);
    }

    protected void ReportError(string action, string message) => Publish(BotNotificationType.Error, message, 0, action, showToast: true);

    protected void ReportSuccess(string action, string message, bool showToast) => Publish(BotNotificationType.Success, message, 100, action, showToast);

    protected void ReportWarning(string action, string message) => Publish(BotNotificationType.Warning, message, 0, action, showToast: true);

    private async Task RunAsync(CancellationTokenSource run)
    {
        string summary = string.Empty;
        try
        {
            while (!run.IsCancellationRequested)
            {
                // NextIterationAt stays null while an iteration runs, and IsBusy is reset in the
                // finally block even when the iteration throws.
                NextIterationAt = null;
                IsBusy = true;
                IterationResult result;
                try
                {
                    result = await ExecuteIterationAsync(run.Token);
                }
                finally
                {
                    IsBusy = false;
                }

                summary = result.Summary;
                // A stopping result, or a stop during the iteration, ends the loop without
                // waiting; its summary is carried by the final State notification.
                if (result.ShouldStop || run.IsCancellationRequested)
                    break;

                // Example: a 15-minute delay at 10:00 sets NextIterationAt to 10:15 before the
                // progress notice, so that report carries the next run time.
                NextIterationAt = DateTime.Now + result.WaitDelay;
                Publish(BotNotificationType.Progress, result.Summary, 100, CurrentAction);
                // Stop cancels this delay; the resulting OperationCanceledException is swallowed
                // below only when this run's own token was cancelled.
                await Task.Delay(result.WaitDelay, run.Token);
            }
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.Error($"{ManagerName} stopped after an error.", ex, callerFilePath: ManagerName);
            // An error from a run that was already stopped or replaced by a newer Start is logged
            // but not published.
            if (ReferenceEquals(_run, run))
                Publish(BotNotificationType.Error, ex.Message, 0, CurrentAction, showToast: true);
        }
        finally
        {
            SetStopped(run, summary);
        }
    }

    /// <summary>
    /// Only the current run is stopped, so a run that ends after a newer Start changes nothing.
    /// </summary>
    private void SetStopped(CancellationTokenSource run, string summary)
    {
        if (!ReferenceEquals(_run, run))
            return;

        _run = null;
        // Cancelling ends any pending delay or iteration still using this run's token.
        run.Cancel();
        IsRunning = false;
        IsBusy = false;
        NextIterationAt = null;
        CurrentAction = null;
        _logger.Info($"{ManagerName} stopped.", callerFilePath: ManagerName);
        Publish(BotNotificationType.State, summary);
    }

    private void Publish(BotNotificationType type, string message = "", int progress = 0, string? action = null, bool showToast = false)
    {
        var report = new ActivityReport
        {
            ManagerName = ManagerName,
            Action = action ?? string.Empty,
            Message = message,
            Progress = progress,
            ShowToast = showToast,
            Type = type,
            NextRunAt = NextIterationAt
        };
        // A plain Subject does not replay, so a subscriber added later misses the notifications
        // published before it subscribed.
        _notifications.OnNext(new BotNotification(type, message, progress, IsRunning, report));
    }
}
