/*
 * retry screen state for a background update check: the checker calls ShowChecking and ShowFailed,
 * which post their changes to the UI thread, then awaits WaitForRetryAsync until the user presses
 * retry or the delay runs out; quit is only forwarded to whoever subscribes to QuitRequested.
 */
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using GrepoBot.Client.Common;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;

namespace GrepoBot.Client.Updates;

// viewmodel for the "could not verify the new version" failure message.
// two actions: retry the check now or quit.
public class UpdateCheckFailedViewModel : ViewModelBase
{
    /// <summary>
    /// continuations run asynchronously so the awaiting check does not resume inline inside the
    /// retry command handler.
    /// </summary>
    private TaskCompletionSource _retryRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string statusText = Resources.Update_Status_VerifyFailed;
    private bool isChecking;

    public event System.Action? QuitRequested;

    public string StatusText
    {
        get => statusText;
        private set => this.RaiseAndSetIfChanged(ref statusText, value);
    }

    public bool IsChecking
    {
        get => isChecking;
        private set
        {
            this.RaiseAndSetIfChanged(ref isChecking, value);
            // IsIdle is computed from this field, so bindings need its change raised by hand.
            this.RaisePropertyChanged(nameof(IsIdle));
        }
    }

    public bool IsIdle => !IsChecking;

    public ReactiveCommand<string, RxVoid> RetryCommand { get; }
    public ReactiveCommand<string, RxVoid> QuitCommand { get; }

    public UpdateCheckFailedViewModel(ILogger logger)
    {
        // TrySetResult makes repeated clicks on one wait harmless instead of throwing.
        RetryCommand = CreateCommand(logger, () => _retryRequested.TrySetResult());
        QuitCommand = CreateCommand(logger, () => QuitRequested?.Invoke());
    }

    public void ShowChecking()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            IsChecking = true;
            StatusText = Quips.PickNext(Resources.Update_Quips_Checking, StatusText);
        });
    }

    public void ShowFailed()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            IsChecking = false;
            StatusText = Resources.Update_Status_VerifyFailed;
        });
    }

    public async Task WaitForRetryAsync(System.TimeSpan delay)
    {
        // a fresh source per wait, so an earlier click does not end this wait at once.
        _retryRequested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // returns on either outcome without saying which.
        await Task.WhenAny(_retryRequested.Task, Task.Delay(delay));
    }
}
