using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Client.Pages.BuildingPage.Components;

/// <summary>
/// The auto-complete panel of the building page: starts and stops the manager that finishes
/// in-game orders for free, and shows its progress and counters.
/// </summary>
public class AutoCompleteViewModel : ProgressViewModelBase
{
    private readonly IAutoCompleteManager _autoCompleteManager;
    private readonly INotificationService _notificationService;

    public AutoCompleteViewModel(
        INotificationService notificationService,
        ILogger logger,
        IAutoCompleteManager autoCompleteManager,
        IConfigurationManager configurationManager,
        IScheduler mainThreadScheduler) : base(mainThreadScheduler)
    {
        _notificationService = notificationService;
        _autoCompleteManager = autoCompleteManager;
        ProgressMessage = Resources.AutoComplete_Status_StartPrompt;

        ToggleCommand = CreateCommand(logger, Toggle);

        // Autostart only starts a stopped manager.
        MainWindowViewModel.GameFullyLoaded += () =>
        {
            if (configurationManager.Config.Building.AutostartAutoComplete && !_autoCompleteManager.IsRunning)
                Toggle();
        };

        // The manager reports from its own thread; the counters are read on the UI thread with
        // each notification, which comes at least once per iteration.
        _autoCompleteManager.Notifications
            .ObserveOn(mainThreadScheduler)
            .Subscribe(HandleBotNotification);
    }

    public int CompletedOrders
    {
        get => field;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsRunning
    {
        get => field;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public TimeSpan TimeSaved
    {
        get => field;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> ToggleCommand { get; }

    private void HandleBotNotification(BotNotification notification)
    {
        CompletedOrders = _autoCompleteManager.CompletedOrders;
        TimeSaved = _autoCompleteManager.TimeSaved;

        switch (notification.Type)
        {
            case BotNotificationType.State:
                IsRunning = notification.IsRunning;
                if (!notification.IsRunning)
                    ResetProgress(Resources.AutoComplete_Status_StartPrompt);
                break;

            case BotNotificationType.Progress:
                OnProgressUpdated(false, Math.Max(notification.Progress, 0), notification.Message, _autoCompleteManager.NextIterationAt);
                break;

            default:
                _notificationService.ShowManagerNotification(NotificationCategory.AutoComplete, notification);
                break;
        }
    }

    private void Toggle()
    {
        _autoCompleteManager.Toggle();
        _notificationService.ShowToggled(NotificationCategory.AutoComplete, _autoCompleteManager.IsRunning);
    }
}
