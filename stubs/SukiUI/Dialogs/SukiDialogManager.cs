// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Notifications;

namespace SukiUI.Dialogs;

/// <summary>A dialog built by <see cref="FluentSukiDialogBuilder"/>.</summary>
public interface ISukiDialog
{
    /// <summary>The view model made by WithViewModel, shown through the application's data templates.</summary>
    object? ViewModel { get; }

    /// <summary>Closes the dialog.</summary>
    void Dismiss();
}

/// <summary>Holds the one dialog that a <see cref="SukiDialogHost"/> shows.</summary>
public interface ISukiDialogManager
{
    event Action? ActiveDialogChanged;

    ISukiDialog? ActiveDialog { get; }

    /// <summary>Shows the dialog unless another one is open.</summary>
    bool TryShowDialog(ISukiDialog dialog);

    /// <summary>Closes the dialog if it is the one open.</summary>
    bool TryDismissDialog(ISukiDialog dialog);
}

public class SukiDialogManager : ISukiDialogManager
{
    private readonly Lock _lock = new();

    public event Action? ActiveDialogChanged;

    public ISukiDialog? ActiveDialog { get; private set; }

    public bool TryShowDialog(ISukiDialog dialog)
    {
        lock (_lock)
        {
            if (ActiveDialog is not null)
                return false;
            ActiveDialog = dialog;
        }

        ActiveDialogChanged?.Invoke();
        return true;
    }

    public bool TryDismissDialog(ISukiDialog dialog)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(ActiveDialog, dialog))
                return false;
            ActiveDialog = null;
        }

        ActiveDialogChanged?.Invoke();
        (dialog as SukiDialog)?.OnClosed();
        return true;
    }
}

internal sealed class SukiDialog(ISukiDialogManager manager) : ISukiDialog
{
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public object? ViewModel { get; set; }

    public string? Title { get; set; }

    public object? Content { get; set; }

    public NotificationType? Type { get; set; }

    public bool DismissByClickingBackground { get; set; }

    public List<(object Content, Action<ISukiDialog> OnClick, bool DismissOnClick)> ActionButtons { get; } = [];

    public Func<ISukiDialog, Task>? OnDismissed { get; set; }

    /// <summary>Completes after the dialog closed and its OnDismissed callback finished.</summary>
    public Task Closed => _closed.Task;

    public void Dismiss() => manager.TryDismissDialog(this);

    internal async void OnClosed()
    {
        try
        {
            if (OnDismissed is not null)
                await OnDismissed(this);
        }
        finally
        {
            _closed.TrySetResult();
        }
    }
}
