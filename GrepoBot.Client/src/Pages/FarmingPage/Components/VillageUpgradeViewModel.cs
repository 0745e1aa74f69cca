/*
 * Drives the village-upgrade panel. A single toggle command either stops the running upgrade
 * manager, or loads an upgrade plan and, if work remains, shows a preview dialog whose callback
 * starts the manager. The manager's notification stream, observed on the main-thread scheduler, is
 * what sets IsRunning and feeds the progress display, so the toggle never sets IsRunning itself.
 * While a plan loads, IsLoadingPlan disables the command, which keeps a second load from
 * overlapping. Toasts and manager notifications go out through the notification service under the
 * VillageUpgrade category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.FarmingPage.Dialogs;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using SukiUI.Dialogs;

namespace GrepoBot.Client.Pages.FarmingPage.Components;

public class VillageUpgradeViewModel : ProgressViewModelBase
{
    private readonly ISukiDialogManager _dialogManager;
    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;

    /// <summary>
    /// Enumerable.Range(2, 5) yields five choices: 2, 3, 4, 5 and 6.
    /// </summary>
    public IReadOnlyList<int> TargetLevels { get; } = Enumerable.Range(2, 5).ToList();

    public VillageUpgradeViewModel(
        ISukiDialogManager dialogManager,
        INotificationService notificationService,
        ILogger logger,
        IConfigurationManager configurationManager,
        IVillageUpgradeManager villageUpgradeManager,
        IScheduler mainThreadScheduler) : base(mainThreadScheduler)
    {
        _dialogManager = dialogManager;
        _notificationService = notificationService;
        _logger = logger;
        ConfigurationManager = configurationManager;
        VillageUpgradeManager = villageUpgradeManager;

        ProgressMessage = Resources.VillageUpgrade_Status_StartPrompt;

        // The command can execute only while no plan is loading, so clicks are refused from the
        // moment loading starts until the finally block in ToggleAsync clears the flag.
        var canToggle = this.WhenAnyValue(x => x.IsLoadingPlan).Select(loading => !loading);

        ToggleCommand = ReactiveCommand.CreateFromTask<string>(async buttonName =>
        {
            // The button name parameter is only logged and does not change what the toggle does.
            _logger.Trace($"Button clicked: {buttonName}");
            await ToggleAsync();
        }, canToggle);

        // Notifications are moved to the main-thread scheduler before handling because the handler
        // sets properties that raise change notifications.
        VillageUpgradeManager.Notifications
            .ObserveOn(mainThreadScheduler)
            .Subscribe(HandleBotNotification);
    }

    public IConfigurationManager ConfigurationManager { get; }

    private bool isLoadingPlan;

    public bool IsLoadingPlan
    {
        get => isLoadingPlan;
        set => this.RaiseAndSetIfChanged(ref isLoadingPlan, value);
    }

    private bool isRunning;

    public bool IsRunning
    {
        get => isRunning;
        set
        {
            this.RaiseAndSetIfChanged(ref isRunning, value);
            // ToggleButtonText is computed from IsRunning and has no setter, so its change must be
            // raised here by hand or the button label would keep its old text.
            this.RaisePropertyChanged(nameof(ToggleButtonText));
        }
    }

    public string ToggleButtonText => IsRunning ? Resources.VillageUpgrade_Btn_Stop : Resources.VillageUpgrade_Btn_Start;

    public IVillageUpgradeManager VillageUpgradeManager { get; }
    public ReactiveCommand<string, RxVoid> ToggleCommand { get; }

    private void HandleBotNotification(BotNotification notification)
    {
        switch (notification.Type)
        {
            case BotNotificationType.State:
                IsRunning = notification.IsRunning;
                // A stop notification puts the progress display back to the start prompt.
                if (!notification.IsRunning)
                {
                    ResetProgress(Resources.VillageUpgrade_Status_StartPrompt);
                }
                break;

            case BotNotificationType.Progress:
                // -1 (indeterminate) is passed as 0, which the base shows as an indeterminate bar;
                // 100 ends an iteration, which counts down to the next one.
                OnProgressUpdated(notification.Progress >= 100, Math.Max(notification.Progress, 0), notification.Message, VillageUpgradeManager.NextIterationAt);
                break;

            // Success and Warning complete the progress display with the report's message, which
            // is null when there is no report. They then raise the same manager notification that
            // Info and Error do.
            case BotNotificationType.Success:
            case BotNotificationType.Warning:
                OnProgressUpdated(true, message: notification.Report?.Message);
                _notificationService.ShowManagerNotification(NotificationCategory.VillageUpgrade, notification);
                break;

            case BotNotificationType.Info:
            case BotNotificationType.Error:
                _notificationService.ShowManagerNotification(NotificationCategory.VillageUpgrade, notification);
                break;

            default:
                break;
        }
    }


    private void ShowToast(string message, NotificationType type)
    {
        // A null message is shown as an empty string.
        _notificationService.Show(NotificationCategory.VillageUpgrade, type, NotificationService.GetTypeTitle(type), message ?? string.Empty);
    }

    private void StartUpgrading(int targetLevel)
    {
        VillageUpgradeManager.Start();
        ShowToast(string.Format(Resources.VillageUpgrade_Toast_Started, targetLevel), NotificationType.Success);
    }

    private async Task ToggleAsync()
    {
        // The check reads the manager's own IsRunning rather than this view model's copy, which
        // only updates when a State notification arrives.
        if (VillageUpgradeManager.IsRunning)
        {
            VillageUpgradeManager.Stop();
            ShowToast(Resources.VillageUpgrade_Toast_Stopped, NotificationType.Warning);
            return;
        }

        VillageUpgradePlan plan;

        try
        {
            IsLoadingPlan = true;
            ProgressMessage = Resources.VillageUpgrade_Status_LoadingPlan;

            plan = await VillageUpgradeManager.CreatePlanAsync();
        }
        catch (Exception exception)
        {
            _logger.Error("Failed to load the villages for the upgrade preview.", exception);
            ShowToast(Resources.VillageUpgrade_Toast_PlanFailed, NotificationType.Error);
            return;
        }
        finally
        {
            // These run on success and on failure alike, so the command re-enables and the status
            // returns to the start prompt even when loading the plan throws.
            IsLoadingPlan = false;
            ProgressMessage = Resources.VillageUpgrade_Status_StartPrompt;
        }

        // An already complete plan skips the preview dialog and only reports the target level to
        // the user.
        if (plan.IsComplete)
        {
            ShowToast(string.Format(Resources.VillageUpgrade_Toast_AlreadyDone, plan.TargetLevel), NotificationType.Information);
            return;
        }

        _logger.Info($"Village upgrade preview: {plan.OwnedCount} villages, {plan.LockedVillages.Count} to unlock, {plan.UpgradeSteps.Count} level-ups to level {plan.TargetLevel}, ~{plan.TotalCost} battle points.");

        // Starting is deferred to the callback handed to the preview dialog, which passes the
        // plan's target level into the start toast.
        _dialogManager.CreateDialog()
            .WithViewModel(dialog => new VillageUpgradePreviewDialogViewModel(dialog, plan, () => StartUpgrading(plan.TargetLevel)))
            .TryShow();
    }
}
