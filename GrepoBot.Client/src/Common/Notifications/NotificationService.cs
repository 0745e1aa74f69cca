using System;
using System.Collections.Generic;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using GrepoBot.Client.Common.Theming;
using GrepoBot.Lang;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using GrepoBot.Models.Abstractions;
using Material.Icons;
using Material.Icons.Avalonia;
using SukiUI.Enums;
using SukiUI.Toasts;

namespace GrepoBot.Client.Common.Notifications;

/// <summary>
/// Avalonia-backed <see cref="INotificationService"/>. Emits desktop toasts
/// and mirrors each one in the game's in-page message store.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly ISukiToastManager _toastManager;
    private readonly IBrowserManager? _browserManager;

    /// <summary>Maximum number of toasts visible at the same time.</summary>
    public const int MaxVisibleToasts = 5;

    /// <summary>Badge size of the icon inside the toast pill.</summary>
    private const double IconSize = 22.0;

    /// <summary>Dismissal time for informational toasts.</summary>
    public static readonly TimeSpan ShortDuration = TimeSpan.FromSeconds(6);

    /// <summary>Dismissal time for warnings and errors, which need a longer read.</summary>
    public static readonly TimeSpan LongDuration = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Initializes the notification service.
    /// </summary>
    /// <param name="toastManager">SukiUI toast manager.</param>
    /// <param name="browserManager">Browser manager, used to mirror notifications in-game; without one
    /// (no browser registered) toasts are shown on the desktop only.</param>
    public NotificationService(ISukiToastManager toastManager, IBrowserManager? browserManager = null)
    {
        _toastManager = toastManager;
        _browserManager = browserManager;
    }

    /// <inheritdoc />
    public void Show(NotificationCategory category, NotificationType type, string title, string message)
    {
        ShowCore(category, type, title, message, null);
    }

    /// <inheritdoc />
    public void Show(NotificationCategory category, NotificationType type, string title, string message, string actionLabel, Action action)
    {
        ShowCore(category, type, title, message, (actionLabel, action));
    }

    /// <inheritdoc />
    public void ShowManagerNotification(NotificationCategory category, BotNotification notification)
    {
        // Info, success, warning and error reports map to a toast type; state and progress
        // notifications yield null and are dropped with no toast and no in-game message.
        NotificationType? mapped = notification.Type switch
        {
            BotNotificationType.Info => NotificationType.Information,
            BotNotificationType.Success => NotificationType.Success,
            BotNotificationType.Warning => NotificationType.Warning,
            BotNotificationType.Error => NotificationType.Error,
            _ => null,
        };

        if (mapped is not { } type)
            return;

        // Reports that opted out stay in the console log but produce no toast.
        if (notification.Report is { ShowToast: false })
            return;

        // Reports carry a richer, multi-line version of the scalar message.
        string message = notification.Report?.Message is { Length: > 0 } reportMessage
            ? reportMessage
            : notification.Message;

        // The heading comes from the type, so the final title reads like "Farming · Error" after
        // FormatTitle adds the category.
        Show(category, type, GetTypeTitle(type), message);
    }

    /// <inheritdoc />
    public void ShowToggled(NotificationCategory category, bool isRunning, string? details = null)
    {
        // Stopping is shown as a warning, so it stays on screen for LongDuration (12 s) rather
        // than ShortDuration (6 s).
        string name = GetCategoryName(category);
        string message = string.Format(
            isRunning ? Resources.Toast_Toggle_Started_Msg : Resources.Toast_Toggle_Stopped_Msg,
            name);

        // Whitespace-only details are ignored, so no trailing blank line is added.
        if (!string.IsNullOrWhiteSpace(details))
            message += "\n" + details;

        Show(category,
            isRunning ? NotificationType.Success : NotificationType.Warning,
            isRunning ? Resources.Common_Status_Started : Resources.Common_Status_Stopped,
            message);
    }

    /// <summary>
    /// Prefixes a title with the category name, or returns the category name alone
    /// when the title is empty or repeats it.
    /// </summary>
    public static string FormatTitle(NotificationCategory category, string title)
    {
        string name = GetCategoryName(category);
        // The case-insensitive match keeps a title such as "farming" from producing "Farming ·
        // farming". An empty title gives just the category name.
        return string.IsNullOrWhiteSpace(title) || string.Equals(title, name, StringComparison.OrdinalIgnoreCase)
            ? name
            : $"{name} · {title}";
    }

    /// <summary>
    /// Gets the display name of a notification category.
    /// </summary>
    public static string GetCategoryName(NotificationCategory category) => category switch
    {
        NotificationCategory.Farming => Resources.Nav_Farming,
        NotificationCategory.VillageUpgrade => Resources.VillageUpgrade_Header,
        NotificationCategory.Building => Resources.Nav_Building,
        NotificationCategory.AutoComplete => Resources.AutoComplete_Header,
        NotificationCategory.BanditCamp => Resources.Nav_Bandit,
        NotificationCategory.Culture => Resources.Nav_Culture,
        NotificationCategory.Hide => Resources.Nav_Hide,
        NotificationCategory.Scripts => Resources.Nav_Scripts,
        NotificationCategory.World => Resources.Nav_World,
        NotificationCategory.Console => Resources.Nav_Console,
        NotificationCategory.Settings => Resources.Nav_Settings,
        _ => "GrepoBot",
    };

    /// <summary>
    /// Gets the icon associated with a notification category.
    /// </summary>
    public static MaterialIconKind GetCategoryIcon(NotificationCategory category) => category switch
    {
        NotificationCategory.Farming => MaterialIconKind.Barn,
        NotificationCategory.VillageUpgrade => MaterialIconKind.HomeGroup,
        NotificationCategory.Building => MaterialIconKind.Hammer,
        NotificationCategory.AutoComplete => MaterialIconKind.SpeedometerSlow,
        NotificationCategory.BanditCamp => MaterialIconKind.Pirate,
        NotificationCategory.Culture => MaterialIconKind.DramaMasks,
        NotificationCategory.Hide => MaterialIconKind.Ship,
        NotificationCategory.Scripts => MaterialIconKind.Script,
        NotificationCategory.World => MaterialIconKind.Web,
        NotificationCategory.Console => MaterialIconKind.ConsoleLine,
        NotificationCategory.Settings => MaterialIconKind.CogOutline,
        _ => MaterialIconKind.Bell,
    };

    /// <summary>
    /// Gets how long a toast of the given type stays on screen.
    /// </summary>
    public static TimeSpan GetDuration(NotificationType type)
        => type is NotificationType.Warning or NotificationType.Error
            ? LongDuration
            : ShortDuration;

    /// <summary>
    /// Gets the heading used for a toast of the given type.
    /// </summary>
    public static string GetTypeTitle(NotificationType type) => type switch
    {
        NotificationType.Success => Resources.Toast_Type_Success,
        NotificationType.Warning => Resources.Toast_Type_Warning,
        NotificationType.Error => Resources.Toast_Type_Error,
        _ => Resources.Toast_Type_Information,
    };

    /// <summary>
    /// Maps a toast type onto the status tone used to color its icon.
    /// </summary>
    private static StatusTone GetTone(NotificationType type) => type switch
    {
        NotificationType.Success => StatusTone.Success,
        NotificationType.Warning => StatusTone.Warning,
        NotificationType.Error => StatusTone.Danger,
        _ => StatusTone.Info,
    };

    /// <summary>
    /// Builds a toast and queues it on the UI thread.
    /// </summary>
    private void ShowCore(NotificationCategory category, NotificationType type, string title, string message,
        (string Label, Action Action)? action)
    {
        // The title is formatted once here so the toast and the in-game message carry identical
        // text.
        string fullTitle = FormatTitle(category, title);

        // On the UI thread the toast is built at once. From any other thread it is posted, so it
        // may appear after the in-game message below.
        if (Dispatcher.UIThread.CheckAccess())
            QueueToast(category, type, fullTitle, message, action);
        else
            Dispatcher.UIThread.Post(() => QueueToast(category, type, fullTitle, message, action));

        // This runs on the caller's thread whichever branch ran above, and it is never dispatched
        // to the UI thread.
        ShowInGame(type, fullTitle, message);
    }

    /// <summary>
    /// Creates the toast and hands it to the manager. Must run on the UI thread.
    /// </summary>
    private void QueueToast(NotificationCategory category, NotificationType type, string title, string message,
        (string Label, Action Action)? action)
    {
        var builder = _toastManager.CreateToast()
            .WithTitle(title)
            .WithContent(message)
            .OfType(type)
            .Dismiss().ByClicking()
            .Dismiss().After(GetDuration(type), true);

        // A null action, as from the four-argument Show, leaves the toast without a button.
        if (action is { } toastAction)
            builder = builder.WithActionButton(toastAction.Label, _ => toastAction.Action(), true, SukiButtonStyles.Basic);

        // The icon is set before Queue so the toast already has it when it is shown.
        var toast = builder.Toast;
        toast.Icon = new MaterialIcon
        {
            Kind = GetCategoryIcon(category),
            Width = IconSize,
            Height = IconSize,
            Foreground = StatusPalette.Foreground(GetTone(type)),
        };

        // The limit is applied after queueing, so the new toast counts toward the five.
        builder.Queue();
        _toastManager.EnsureMaximum(MaxVisibleToasts);
    }

    /// <summary>
    /// Shows the notification inside the loaded game page.
    /// </summary>
    private void ShowInGame(NotificationType type, string title, string message)
    {
        // The game page has only two message kinds here. Warnings and errors both show as errors,
        // and information and success both show as success.
        HumanMessageType messageType = type is NotificationType.Warning or NotificationType.Error
            ? HumanMessageType.Error
            : HumanMessageType.Success;
        // The colon is dropped when there is no message, e.g. "GrepoBot · Farming · Started"
        // versus "GrepoBot · Farming · Started: details".
        string text = string.IsNullOrWhiteSpace(message) ? $"GrepoBot · {title}" : $"GrepoBot · {title}: {message}";
        _browserManager?.ShowInGameMessage(messageType, text);
    }
}
