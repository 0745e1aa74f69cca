using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using GrepoBot.Client.Common;
using GrepoBot.Engine.Interfaces;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace GrepoBot.Client.Updates;

using Lang = GrepoBot.Lang.Resources;

/// <summary>
/// Drives the fullscreen required-update window: header, slowly cycling quips, a spinner or a
/// determinate progress bar, failure state and the retry / quit buttons. It has no knowledge of
/// Velopack or of HTTP - callers push state in through the Show* members and observe the outcome
/// through <see cref="QuitRequested"/> and <see cref="WaitForRetryAsync"/>.
/// </summary>
public class UpdateRequiredViewModel : ViewModelBase
{
    private static readonly TimeSpan _quipInterval = TimeSpan.FromSeconds(4);

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the Tick handler sets QuipText without posting.
    /// </summary>
    private readonly DispatcherTimer _quipTimer = new() { Interval = _quipInterval };

    /// <summary>
    /// Continuations run asynchronously so a retry click does not resume the awaiting update loop
    /// inline inside the command handler on the UI thread.
    /// </summary>
    private TaskCompletionSource _retryRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _quips = string.Empty;

    private string _headerText = string.Empty;
    private string _quipText = string.Empty;
    private string _statusText = string.Empty;
    private string _percentText = string.Empty;
    private int _progress;
    private bool _isProgressIndeterminate = true;
    private bool _isFailed;

    public UpdateRequiredViewModel(ILogger logger)
    {
        // TrySetResult makes repeated clicks harmless instead of throwing on an already completed
        // source.
        RetryCommand = CreateCommand(logger, () => _retryRequested.TrySetResult());
        QuitCommand = CreateCommand(logger, () => QuitRequested?.Invoke());

        _quipTimer.Tick += (_, _) => QuipText = Quips.PickNext(_quips, QuipText);
    }

    /// <summary>Raised when the player clicks the quit button.</summary>
    public event Action? QuitRequested;

    public string HeaderText
    {
        get => _headerText;
        private set => this.RaiseAndSetIfChanged(ref _headerText, value);
    }

    /// <summary>The rotating quip line.</summary>
    public string QuipText
    {
        get => _quipText;
        private set => this.RaiseAndSetIfChanged(ref _quipText, value);
    }

    /// <summary>The plain description of what is actually happening.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    public string PercentText
    {
        get => _percentText;
        private set => this.RaiseAndSetIfChanged(ref _percentText, value);
    }

    public int Progress
    {
        get => _progress;
        private set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    /// <summary>True while no percentage can be reported (spinner shown).</summary>
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isProgressIndeterminate, value);
            // IsProgressDeterminate is derived, so its change must be raised by hand.
            this.RaisePropertyChanged(nameof(IsProgressDeterminate));
        }
    }

    public bool IsProgressDeterminate => !IsProgressIndeterminate;

    /// <summary>True after the update failed; swaps progress for the retry/quit buttons.</summary>
    public bool IsFailed
    {
        get => _isFailed;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isFailed, value);
            // IsInProgress is derived, so its change must be raised by hand.
            this.RaisePropertyChanged(nameof(IsInProgress));
        }
    }

    public bool IsInProgress => !IsFailed;

    public ReactiveCommand<string, RxVoid> RetryCommand { get; }
    public ReactiveCommand<string, RxVoid> QuitCommand { get; }

    /// <summary>Shows the update's version in the header.</summary>
    public void ShowUpdateAvailable(string version)
    {
        // Callers may be off the UI thread; every public update is posted, and posts run in call
        // order.
        Dispatcher.UIThread.Post(() => HeaderText = string.Format(Lang.Update_Header_Format, version));
    }

    public void ShowDownloading()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared here so a retry after a failure leaves the failed view.
            IsFailed = false;
            IsProgressIndeterminate = false;
            Progress = 0;
            PercentText = "0 %";
            StatusText = Lang.Update_Status_Downloading;
            StartQuips(Lang.Update_Quips_Downloading);
        });
    }

    public void ReportProgress(int progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Progress = progress;
            PercentText = $"{progress} %";
        });
    }

    /// <summary>The package is on disk and the client restarts to install it - no percentage then.</summary>
    public void ShowRestarting()
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsProgressIndeterminate = true;
            PercentText = string.Empty;
            StatusText = Lang.Update_Status_Restarting;
            StartQuips(Lang.Update_Quips_Installing);
        });
    }

    public void ShowFailed()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Stop the timer first, or the next tick would overwrite the failure text in QuipText.
            _quipTimer.Stop();
            IsFailed = true;
            QuipText = Lang.Update_Status_Failed;
        });
    }

    /// <summary>
    /// Waits until the player clicks retry, or - so an unattended client recovers on its own -
    /// until <paramref name="delay"/> elapses. Call again for the next retry attempt.
    /// </summary>
    public async Task WaitForRetryAsync(TimeSpan delay)
    {
        // A fresh source per call, because the previous one may already be completed and would end
        // the wait at once. A click made before this call is discarded.
        _retryRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Returns normally whether the click or the delay wins, so the caller cannot tell which
        // ended the wait.
        await Task.WhenAny(_retryRequested.Task, Task.Delay(delay));
    }

    private void StartQuips(string quips)
    {
        _quips = quips;
        QuipText = Quips.PickNext(quips, QuipText);
        _quipTimer.Start();
    }
}
