// Part of the local stand-in for the SukiUI theme library (the registry does not serve it).
using Avalonia.Controls.Notifications;
using SukiUI.Enums;

namespace SukiUI.Toasts;

/// <summary>A toast built by <see cref="FluentSukiToastBuilder"/>.</summary>
public interface ISukiToast
{
    /// <summary>Shown left of the text (for example an icon control).</summary>
    object? Icon { get; set; }

    string? Title { get; }

    object? Content { get; }
}

/// <summary>Holds the toasts a <see cref="SukiToastHost"/> shows, oldest first.</summary>
public interface ISukiToastManager
{
    event Action? ToastsChanged;

    IReadOnlyList<ISukiToast> Toasts { get; }

    void Queue(ISukiToast toast);

    void Dismiss(ISukiToast toast);

    /// <summary>Dismisses the oldest toasts until at most <paramref name="maxToasts"/> are left.</summary>
    void EnsureMaximum(int maxToasts);
}

public class SukiToastManager : ISukiToastManager
{
    private readonly Lock _lock = new();
    private readonly List<ISukiToast> _toasts = [];

    public event Action? ToastsChanged;

    public IReadOnlyList<ISukiToast> Toasts
    {
        get
        {
            lock (_lock)
                return _toasts.ToArray();
        }
    }

    public void Queue(ISukiToast toast)
    {
        lock (_lock)
            _toasts.Add(toast);
        ToastsChanged?.Invoke();
    }

    public void Dismiss(ISukiToast toast)
    {
        bool removed;
        lock (_lock)
            removed = _toasts.Remove(toast);
        if (removed)
            ToastsChanged?.Invoke();
    }

    public void EnsureMaximum(int maxToasts)
    {
        int excess;
        lock (_lock)
        {
            excess = Math.Max(0, _toasts.Count - maxToasts);
            _toasts.RemoveRange(0, excess);
        }
        if (excess > 0)
            ToastsChanged?.Invoke();
    }
}

internal sealed class SukiToast : ISukiToast
{
    public object? Icon { get; set; }

    public string? Title { get; set; }

    public object? Content { get; set; }

    public NotificationType? Type { get; set; }

    public bool DismissOnClick { get; set; }

    public TimeSpan? DismissAfter { get; set; }

    public bool InterruptWhileHover { get; set; }

    public List<(object Content, Action<ISukiToast> OnClick, bool DismissOnClick, SukiButtonStyles Style)> ActionButtons { get; } = [];
}
