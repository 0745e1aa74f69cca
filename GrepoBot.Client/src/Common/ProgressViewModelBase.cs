/*
 * Drives a progress bar and status message from progress reports made by subclasses.
 * OnProgressUpdated either shows a fixed percentage and message or, when given a future time,
 * starts a once-per-second countdown that fills the bar and appends the remaining time to the
 * message. Only one countdown runs at a time, because each update and ResetProgress dispose the
 * previous timer subscription. _countdownMessage keeps the countdown's base message, so a later
 * update without its own message does not stack suffixes.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GrepoBot.Lang;
using ReactiveUI;

namespace GrepoBot.Client.Common;

public abstract class ProgressViewModelBase : ViewModelBase
{
    /// <summary>
    /// Countdown ticks are moved onto this scheduler before they touch the bound properties.
    /// </summary>
    private readonly IScheduler mainThreadScheduler;
    private IDisposable? _progressTimerSubscription;

    /// <summary>
    /// The message a countdown shows before its " | " suffix, kept until the next update.
    /// </summary>
    private string? _countdownMessage;

    protected ProgressViewModelBase(IScheduler mainThreadScheduler)
    {
        this.mainThreadScheduler = mainThreadScheduler;
        progressMessage = Resources.Common_Status_StartPrompt;
    }

    private bool isProgressIndeterminate;
    public bool IsProgressIndeterminate
    {
        get => isProgressIndeterminate;
        set => this.RaiseAndSetIfChanged(ref isProgressIndeterminate, value);
    }

    private int progressBarValue;
    public int ProgressBarValue
    {
        get => progressBarValue;
        set => this.RaiseAndSetIfChanged(ref progressBarValue, value);
    }

    private string? progressMessage;
    public string? ProgressMessage
    {
        get => progressMessage;
        set => this.RaiseAndSetIfChanged(ref progressMessage, value);
    }

    protected void OnProgressUpdated(
        bool finished,
        int? progressPercentage = null,
        string? message = null,
        DateTime? nextIterationAt = null)
    {
        // Stops any running countdown before deciding what to show.
        _progressTimerSubscription?.Dispose();
        _progressTimerSubscription = null;

        // Omitted values keep the current bar value and message, without a countdown's suffix.
        progressPercentage ??= ProgressBarValue;
        message ??= _countdownMessage ?? ProgressMessage;
        _countdownMessage = null;

        if (nextIterationAt.HasValue && nextIterationAt > DateTime.Now)
        {
            var nextIteration = nextIterationAt.Value;
            _countdownMessage = message;
            var totalDuration = (nextIteration - DateTime.Now).TotalSeconds;

            // Floors the span at one second so the percentage division never uses a tiny divisor.
            if (totalDuration < 1)
                totalDuration = 1;

            // StartWith(0) makes the first tick run at once instead of after a second. Example: a
            // target 60 s ahead gives totalDuration 60, and with 45 s left the bar shows 100 -
            // 45/60*100 = 25 and the message ends in 00:45.
            _progressTimerSubscription = Observable.Interval(TimeSpan.FromSeconds(1))
                .StartWith(0)
                .ObserveOn(mainThreadScheduler)
                .Subscribe(_ =>
                {
                    var remaining = nextIteration - DateTime.Now;
                    // Once the target is reached, the timer disposes its own subscription and
                    // shows a full bar with the starting message.
                    if (remaining.TotalSeconds <= 0)
                    {
                        _progressTimerSubscription?.Dispose();
                        _progressTimerSubscription = null;

                        ProgressBarValue = 100;
                        IsProgressIndeterminate = false;
                        ProgressMessage = message + " | " + Resources.Common_Status_NextActionStarting;

                        return;
                    }

                    var percent = 100 - remaining.TotalSeconds / totalDuration * 100;
                    ProgressBarValue = Math.Clamp((int)percent, 0, 100);
                    // Hours, where there are any, come first: 2 h 5 min 3 s gives 2:05:03.
                    var countdown = (remaining.TotalHours >= 1 ? $"{(int)remaining.TotalHours}:" : "") + remaining.ToString(@"mm\:ss");
                    ProgressMessage =
                        $"{message} | {string.Format(Resources.Common_Status_NextActionIn, countdown)}";
                });

            IsProgressIndeterminate = false;
            return;
        }

        // Without a countdown, the bar is indeterminate only while unfinished at 0 percent, e.g.
        // OnProgressUpdated(false) with the bar still at 0.
        IsProgressIndeterminate = progressPercentage == 0 && !finished;
        ProgressBarValue = progressPercentage.GetValueOrDefault();
        // Falls back to an empty string when neither an argument nor an earlier message exists.
        ProgressMessage = message ?? string.Empty;
    }

    /// <summary>
    /// Cancels any countdown and forgets its base message, so the next update starts from the given
    /// message.
    /// </summary>
    protected void ResetProgress(string message)
    {
        _progressTimerSubscription?.Dispose();
        _progressTimerSubscription = null;
        _countdownMessage = null;

        ProgressBarValue = 0;
        IsProgressIndeterminate = false;
        ProgressMessage = message;
    }
}
