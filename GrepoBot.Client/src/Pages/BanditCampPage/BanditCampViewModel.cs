/*
 * Backs the bandit camp page by mirroring the bandit camp manager's counters and running state
 * into bindable text. It turns the manager's notifications into progress, status and toast
 * updates. It also builds a column chart of stages cleared per day from the database history.
 * Notifications and manager property changes are moved onto the main-thread scheduler before they
 * touch view state. The chart is rebuilt by replacing Series and both axis lists whole: on
 * construction, on refresh, after each finished iteration and after each success.
 */
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;

namespace GrepoBot.Client.Pages.BanditCampPage;

public class BanditCampViewModel : ProgressViewModelBase
{
    /// <summary>
    /// N0 formats with the current culture's group separator and no decimals, so 12345 shows as
    /// 12,345 under en-US; the two daily totals below use the same format.
    /// </summary>
    public string CurrentBattlePoints => BanditCampManager.CurrentBattlePoints.ToString("N0");
    /// <summary>
    /// The stage is shown against a fixed 100, so stage 37 reads "37 / 100".
    /// </summary>
    public string CurrentStage => $"{BanditCampManager.CurrentStage} / 100";

    private bool _isRunning;

    public bool IsRunning
    {
        get => _isRunning;
        set => this.RaiseAndSetIfChanged(ref _isRunning, value);
    }

    /// <summary>
    /// The configured bounds are read on every get and printed as TotalSeconds, so bounds of 30 s
    /// and 90 s give "30-90 sec", and a fractional bound prints its decimals.
    /// </summary>
    public string RandomDelay =>
        $"{ConfigurationManager.Config.BanditCamp.RandomDelay.LowerBound.TotalSeconds}-{ConfigurationManager.Config.BanditCamp.RandomDelay.UpperBound.TotalSeconds} sec";

    /// <summary>
    /// InitializeChartsAsync replaces this collection whole instead of editing it, so the setter's
    /// change notification is what makes the chart rebind.
    /// </summary>
    private ObservableCollection<ISeries> _series = [];

    public ObservableCollection<ISeries> Series
    {
        get => _series;
        set => this.RaiseAndSetIfChanged(ref _series, value);
    }

    /// <summary>
    /// StatusText is computed from IsRunning and has no notification of its own, so code that sets
    /// IsRunning raises StatusText itself.
    /// </summary>
    public string StatusText => IsRunning ? Resources.Bandit_Status_Running : Resources.Bandit_Status_Stopped;
    public string SuccessfulStagesToday => BanditCampManager.SuccessfulStagesToday.ToString("N0");
    public string TotalBattlePointsToday => BanditCampManager.TotalBattlePointsToday.ToString("N0");

    /// <summary>
    /// Each axis list starts as a single empty axis, so the chart has something to bind before the
    /// first history load completes.
    /// </summary>
    private List<Axis> _xAxes = [new Axis()];

    public List<Axis> XAxes
    {
        get => _xAxes;
        set => this.RaiseAndSetIfChanged(ref _xAxes, value);
    }

    private List<Axis> _yAxes = [new Axis()];

    public List<Axis> YAxes
    {
        get => _yAxes;
        set => this.RaiseAndSetIfChanged(ref _yAxes, value);
    }

    private readonly INotificationService _notificationService;
    private readonly ILogger _logger;
    private readonly IDatabaseManager _databaseManager;

    public BanditCampViewModel(
        ILogger logger,
        INotificationService notificationService,
        IConfigurationManager configurationManager,
        IDatabaseManager databaseManager,
        IBanditCampManager banditCampManager,
        IScheduler mainThreadScheduler)
        : base(mainThreadScheduler)
    {
        _logger = logger;
        _notificationService = notificationService;
        _databaseManager = databaseManager;
        ConfigurationManager = configurationManager;
        BanditCampManager = banditCampManager;

        ToggleManagerCommand = CreateCommand(logger, ToggleManager);

        // The two steps run in sequence, so the chart is rebuilt only after the manager's refresh
        // has finished.
        RefreshDataCommand = CreateCommand(logger, async () => {
                await BanditCampManager.RefreshDataAsync();
                await InitializeChartsAsync();
            });


        // Handling is moved to the main-thread scheduler because HandleBotNotification sets bound
        // properties and shows notifications.
        BanditCampManager.Notifications
            .ObserveOn(mainThreadScheduler)
            .Subscribe(HandleBotNotification);

        // This call is not awaited, so the constructor returns with empty axes and the chart fills
        // in when the history query completes.
        InitializeChartsAsync().FireAndForget();

        // The autostart flag is read when the event fires rather than at construction, so the
        // setting in force at that moment decides.
        MainWindowViewModel.GameFullyLoaded += () => {
            if (configurationManager.Config.BanditCamp.AutostartBanditCamp) {
                BanditCampManager.Start();
            }
        };

        ResetProgress(Resources.Bandit_Status_StartPrompt);

        // A change to any of the four manager values raises all four page properties; WhenAnyValue
        // also emits on subscribe, so the text is refreshed once right away.
        BanditCampManager
            .WhenAnyValue(x => x.CurrentStage, x => x.CurrentBattlePoints, x => x.TotalBattlePointsToday,
                x => x.SuccessfulStagesToday)
            .ObserveOn(mainThreadScheduler)
            .Subscribe(_ => {
                this.RaisePropertyChanged(nameof(CurrentStage));
                this.RaisePropertyChanged(nameof(CurrentBattlePoints));
                this.RaisePropertyChanged(nameof(TotalBattlePointsToday));
                this.RaisePropertyChanged(nameof(SuccessfulStagesToday));
            });
    }

    private void HandleBotNotification(BotNotification notification)
    {
        // Notification types not listed here are ignored.
        switch (notification.Type)
        {
            case BotNotificationType.State:
                // Only a State notification can set IsRunning to true; the Error case below can
                // only clear it.
                IsRunning = notification.IsRunning;
                this.RaisePropertyChanged(nameof(StatusText));

                if (!notification.IsRunning)
                {
                    ResetProgress(Resources.Bandit_Status_StartPrompt);
                }
                break;

            // This guarded case must stay above the unguarded Progress case, which takes every
            // value from 100 up as a finished iteration.
            case BotNotificationType.Progress when notification.Progress < 100:
                // NextIterationAt is read from the manager when the notification is handled, not
                // taken from the notification. Activity without a percentage (-1) shows an
                // indeterminate bar.
                OnProgressUpdated(false, Math.Max(notification.Progress, 0), notification.Message, BanditCampManager.NextIterationAt);
                break;

            case BotNotificationType.Progress:
                OnProgressUpdated(true, message: notification.Message, nextIterationAt: BanditCampManager.NextIterationAt);

                // The chart is reloaded whenever an iteration ends or a report arrives, so today's bar
                // keeps up with cleared stages.
                InitializeChartsAsync().FireAndForget();
                break;

            case BotNotificationType.Success:
                // A success also completes the bar, using the report's message, or null when no
                // report is attached.
                OnProgressUpdated(true, message: notification.Report?.Message);

                InitializeChartsAsync().FireAndForget();
                _notificationService.ShowManagerNotification(NotificationCategory.BanditCamp, notification);
                break;

            case BotNotificationType.Error:
                // An error that reports the manager as still running leaves the state alone and
                // only raises a notification.
                if (notification.IsRunning == false)
                {
                    IsRunning = false;
                    this.RaisePropertyChanged(nameof(StatusText));
                }

                _notificationService.ShowManagerNotification(NotificationCategory.BanditCamp, notification);
                break;

            case BotNotificationType.Warning:
                _notificationService.ShowManagerNotification(NotificationCategory.BanditCamp, notification);
                break;
        }
    }

    private async Task InitializeChartsAsync()
    {
        // Labels and values pair by index, so the i-th label names the i-th column.
        var (labels, values) = await _databaseManager.GetBanditCampHistoryAggregatedAsync();

        // With no history, a single zero column labelled with today's date in dd.MM.yyyy keeps the
        // chart from rendering empty.
        if (labels.Count == 0)
        {
            labels = new List<string> { DateTime.Today.ToString("dd.MM.yyyy") };
            values = new List<int> { 0 };
        }

        Series =
        [
            new ColumnSeries<int>
            {
                Name = Resources.Bandit_Chart_StagesCleared,
                Values = values,
                Stroke = new SolidColorPaint(SKColors.Goldenrod) { StrokeThickness = 1 },
                Fill = new SolidColorPaint(SKColors.Goldenrod.WithAlpha(180))
            }
        ];

        XAxes =
        [
            new Axis
            {
                Labels = labels,
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(new SKColor(45, 45, 48))
            }
        ];

        // Nastavení levé osy (počty)
        YAxes =
        [
            new Axis
            {
                Name = Resources.Bandit_Chart_StagesCleared,
                MinLimit = 0,
                NamePaint = new SolidColorPaint(SKColors.Gray),
                LabelsPaint = new SolidColorPaint(SKColors.Gray),
                SeparatorsPaint = new SolidColorPaint(new SKColor(45, 45, 48))
            }
        ];
    }

    #region Commands

    public IBanditCampManager BanditCampManager { get; }
    public IConfigurationManager ConfigurationManager { get; }
    public ReactiveCommand<string, RxVoid> ToggleManagerCommand { get; }
    public ReactiveCommand<string, RxVoid> RefreshDataCommand { get; }

    #endregion

    #region Methods

    private void ToggleManager()
    {
        BanditCampManager.Toggle();
        // IsRunning is read after Toggle, so it gives the new state: starting adds today's stage
        // count to the toast, and stopping passes no extra text.
        var message = BanditCampManager.IsRunning
            ? string.Format(Resources.Bandit_Toast_Toggle_Content_Stats, BanditCampManager.SuccessfulStagesToday)
            : null;
        _notificationService.ShowToggled(NotificationCategory.BanditCamp,
            BanditCampManager.IsRunning,
            message);
    }

    #endregion
}
