/*
 * Sends four farming notifications through the notification service and expects exactly one toast:
 * the plain information report, titled by category and type.
 */
using Avalonia.Headless.XUnit;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Lang;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using SukiUI.Toasts;
using Xunit;

namespace GrepoBot.Tests.Client;

public class NotificationTests
{
    [AvaloniaFact]
    public void Manager_reports_become_toasts_but_state_progress_and_quiet_reports_do_not()
    {
        var toasts = new SukiToastManager();
        var notifications = new NotificationService(toasts);

        notifications.ShowManagerNotification(NotificationCategory.Farming, new BotNotification(BotNotificationType.Info, "Farmed 120 resources"));
        // State and progress notifications carry no text for a toast and are expected to produce
        // none.
        notifications.ShowManagerNotification(NotificationCategory.Farming, new BotNotification(BotNotificationType.State, IsRunning: true));
        notifications.ShowManagerNotification(NotificationCategory.Farming, new BotNotification(BotNotificationType.Progress, "Town 1", 40));
        // A report with ShowToast false keeps even a warning out of the toasts.
        notifications.ShowManagerNotification(NotificationCategory.Farming, new BotNotification(BotNotificationType.Warning, "quiet",
            Report: new ActivityReport { ManagerName = "FarmingManager", Action = "Town 1", Message = "quiet", ShowToast = false }));

        var toast = Assert.Single(toasts.Toasts);
        // The title comes from FormatTitle, which combines the category with the localized type
        // label.
        Assert.Equal(NotificationService.FormatTitle(NotificationCategory.Farming, Resources.Toast_Type_Information), toast.Title);
        Assert.Equal("Farmed 120 resources", toast.Content);
    }
}
