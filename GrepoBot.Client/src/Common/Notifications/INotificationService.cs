using System;
using Avalonia.Controls.Notifications;
using GrepoBot.Models.Utilities;

namespace GrepoBot.Client.Common.Notifications;

/// <summary>
/// Desktop toasts, each titled with the category it comes from.
/// </summary>
public interface INotificationService
{
    void Show(NotificationCategory category, NotificationType type, string title, string message);

    /// <summary>
    /// The toast gets a button labelled <paramref name="actionLabel"/> that runs <paramref name="action"/>.
    /// </summary>
    void Show(NotificationCategory category, NotificationType type, string title, string message, string actionLabel, Action action);

    /// <summary>
    /// Toasts a manager's Info, Success, Warning or Error report unless the report asks for no toast.
    /// </summary>
    void ShowManagerNotification(NotificationCategory category, BotNotification notification);

    void ShowToggled(NotificationCategory category, bool isRunning, string? details = null);
}
