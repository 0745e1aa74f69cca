using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.CulturePage.Components;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using ILogger = GrepoBot.Engine.Interfaces.ILogger;

namespace GrepoBot.Client.Pages.CulturePage;

/// <summary>
/// Celebrations: one card per celebration type (on/off, cost, activity), the Orpheus focus and
/// reserves of the culture configuration, and every town's slots of the manager's last plan.
/// </summary>
public class CultureViewModel : ProgressViewModelBase
{
    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;

    private IReadOnlyList<CelebrationCardViewModel> _celebrations = [];
    private bool _isRefreshing;
    private bool _isRunning;
    private IReadOnlyList<CelebrationSlot> _slots = [];

    public CultureViewModel(ILogger logger, INotificationService notificationService, IConfigurationManager configurationManager, ICultureManager cultureManager,
        IScheduler mainThreadScheduler) : base(mainThreadScheduler)
    {
        _logger = logger;
        _notificationService = notificationService;
        ConfigurationManager = configurationManager;
        CultureManager = cultureManager;

        ToggleManagerCommand = CreateCommand(logger, ToggleManager);
        RefreshDataCommand = CreateCommand(logger, RefreshDataAsync);

        // The handlers set UI-bound properties, so the manager's streams are observed on the main
        // thread. WhenAnyValue emits the current plan at once, which builds the empty cards.
        CultureManager.Notifications.ObserveOn(mainThreadScheduler).Subscribe(notification => HandleBotNotification(notification));
        CultureManager.WhenAnyValue(x => x.LastPlan).ObserveOn(mainThreadScheduler).Subscribe(plan => OnPlanChanged(plan));

        MainWindowViewModel.GameFullyLoaded += OnGameFullyLoaded;
    }

    public IConfigurationManager ConfigurationManager { get; }

    public ICultureManager CultureManager { get; }

    public decimal? BattlePointsReserve
    {
        get => ConfigurationManager.Config.Culture.BattlePointsReserve;
        set
        {
            // An emptied numeric box arrives as null and is saved as 0.
            ConfigurationManager.Config.Culture.BattlePointsReserve = (int)(value ?? 0);
            this.RaisePropertyChanged();
        }
    }

    public IReadOnlyList<CelebrationCardViewModel> Celebrations
    {
        get => _celebrations;
        private set => this.RaiseAndSetIfChanged(ref _celebrations, value);
    }

    public decimal? GoldReserve
    {
        get => ConfigurationManager.Config.Culture.GoldReserve;
        set
        {
            ConfigurationManager.Config.Culture.GoldReserve = (int)(value ?? 0);
            this.RaisePropertyChanged();
        }
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => this.RaiseAndSetIfChanged(ref _isRefreshing, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            this.RaiseAndSetIfChanged(ref _isRunning, value);
            this.RaisePropertyChanged(nameof(ToggleButtonText));
        }
    }

    public OrpheusFocus OrpheusFocus
    {
        get => ConfigurationManager.Config.Culture.OrpheusFocus;
        set
        {
            ConfigurationManager.Config.Culture.OrpheusFocus = value;
            this.RaisePropertyChanged();
        }
    }

    public IReadOnlyList<OrpheusFocus> OrpheusFocusOptions { get; } = Enum.GetValues<OrpheusFocus>();

    /// <summary>
    /// All towns' slots in plan order, four per town (one per celebration type), so the page's
    /// four-column grid shows a row per town under the matching celebration cards.
    /// </summary>
    public IReadOnlyList<CelebrationSlot> Slots
    {
        get => _slots;
        private set => this.RaiseAndSetIfChanged(ref _slots, value);
    }

    public string ToggleButtonText => IsRunning ? Resources.Culture_Btn_Stop : Resources.Culture_Btn_Start;

    public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> RefreshDataCommand { get; }

    public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> ToggleManagerCommand { get; }

    private void HandleBotNotification(BotNotification notification)
    {
        switch (notification.Type)
        {
            case BotNotificationType.State:
                IsRunning = notification.IsRunning;
                if (!notification.IsRunning)
                    ResetProgress(Resources.Common_Status_StartPrompt);
                break;
            case BotNotificationType.Progress:
                // -1 (indeterminate) is passed as 0, which the base shows as an indeterminate bar.
                OnProgressUpdated(notification.Progress >= 100, Math.Max(notification.Progress, 0), notification.Message, CultureManager.NextIterationAt);
                break;
            case BotNotificationType.Info:
            case BotNotificationType.Success:
            case BotNotificationType.Warning:
            case BotNotificationType.Error:
                _notificationService.ShowManagerNotification(NotificationCategory.Culture, notification);
                break;
        }
    }

    private void OnGameFullyLoaded()
    {
        if (ConfigurationManager.Config.Culture.AutostartCulture)
            CultureManager.Start();
        else
            RefreshDataAsync().FireAndForget();
    }

    private void OnPlanChanged(CulturePlan? plan)
    {
        Celebrations = Enum.GetValues<CelebrationType>().Select(type => new CelebrationCardViewModel(ConfigurationManager, type, plan)).ToList();
        Slots = plan?.Towns.SelectMany(t => t.Slots).ToList() ?? [];
    }

    private async Task RefreshDataAsync()
    {
        // A refresh while one runs or while the manager is in an iteration is dropped.
        if (IsRefreshing || CultureManager.IsBusy)
            return;

        try
        {
            IsRefreshing = true;
            if (!IsRunning)
                ProgressMessage = Resources.Culture_Status_Checking;

            await CultureManager.RefreshAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to load the culture data.", ex);
            _notificationService.Show(NotificationCategory.Culture, NotificationType.Error, NotificationService.GetTypeTitle(NotificationType.Error), Resources.Culture_Toast_RefreshFailed);
        }
        finally
        {
            IsRefreshing = false;
            if (!IsRunning)
                ProgressMessage = Resources.Common_Status_StartPrompt;
        }
    }

    private void ToggleManager()
    {
        // The manager's own state decides whether to stop or start.
        bool start = !CultureManager.IsRunning;
        if (start)
            CultureManager.Start();
        else
            CultureManager.Stop();

        _notificationService.ShowToggled(NotificationCategory.Culture, start);
    }
}
