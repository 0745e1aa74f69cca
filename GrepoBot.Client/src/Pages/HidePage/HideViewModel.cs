/*
 * Runs the hide page by connecting its controls to the hide manager and redrawing the page from
 * each new plan. It reacts to the manager's notifications and to changes in its LastPlan and
 * StoredThisSession, and every one of these reaction paths is marshalled onto the main-thread
 * scheduler. Each new plan rebuilds the per-town rows, the column chart and the doughnut chart. It
 * then raises change events for the summary properties, which read LastPlan directly. IsRunning
 * only follows the manager's State notifications. The settings properties write straight into
 * ConfigurationManager.Config.Hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.HidePage.Components;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using ReactiveUI;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using SkiaSharp;
using ILogger = GrepoBot.Engine.Interfaces.ILogger;

namespace GrepoBot.Client.Pages.HidePage;

public partial class HideViewModel : ProgressViewModelBase
{
    /// <summary>
    /// The doughnut gives the six towns with the most stored silver their own slices and sums any
    /// further towns into a single "Others" slice.
    /// </summary>
    private const int DISTRIBUTION_TOP_TOWNS = 6;
    private static readonly SKColor _silverColor = new(148, 163, 184);
    private static readonly SKColor _separatorColor = new(45, 45, 48);

    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;

    /// <summary>
    /// The chart and town collections start empty, so bindings have valid values before the first
    /// plan arrives.
    /// </summary>
    private IReadOnlyList<ISeries> _distributionSeries = Array.Empty<ISeries>();

    private bool _isRefreshing;

    private bool _isRunning;
    private IReadOnlyList<ISeries> _storedSeries = Array.Empty<ISeries>();

    private IReadOnlyList<Axis> _storedXAxes = new[] { new Axis() };

    private IReadOnlyList<Axis> _storedYAxes = new[] { new Axis() };

    private IReadOnlyList<HideTownViewModel> _towns = Array.Empty<HideTownViewModel>();

    public HideViewModel(ILogger logger, INotificationService notificationService, IConfigurationManager configurationManager, IHideManager hideManager,
        IScheduler mainThreadScheduler) : base(mainThreadScheduler)
    {
        _logger = logger;
        _notificationService = notificationService;
        ConfigurationManager = configurationManager;
        HideManager = hideManager;

        ToggleManagerCommand = CreateCommand(logger, ToggleManager);
        RefreshDataCommand = CreateCommand(logger, RefreshDataAsync);

        ResetProgress(Resources.Hide_Status_StartPrompt);

        // Notifications are observed on the main-thread scheduler, so the property changes and
        // toasts they trigger happen on the UI thread.
        HideManager.Notifications.ObserveOn(mainThreadScheduler).Subscribe(HandleBotNotification);

        // ReactiveUI's WhenAnyValue emits the current LastPlan as soon as it is subscribed.
        // OnPlanChanged therefore runs once during construction, possibly with null, which yields
        // empty rows and charts.
        HideManager.WhenAnyValue(x => x.LastPlan).ObserveOn(mainThreadScheduler).Subscribe(OnPlanChanged);

        // StoredThisSession is a string formatted on every read, so a change notification is all
        // it needs.
        HideManager.WhenAnyValue(x => x.StoredThisSession).ObserveOn(mainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(StoredThisSession)));

        // Once the game has loaded, the manager is started if autostart is configured. Otherwise
        // only a single data refresh is run.
        MainWindowViewModel.GameFullyLoaded += OnGameFullyLoaded;
    }

    public IConfigurationManager ConfigurationManager { get; }

    public IReadOnlyList<ISeries> DistributionSeries
    {
        get => _distributionSeries;
        private set => this.RaiseAndSetIfChanged(ref _distributionSeries, value);
    }

    /// <summary>
    /// With no plan yet, the null-conditional comparison is false.
    /// </summary>
    public bool HasStoredSilver => HideManager.LastPlan?.TotalStored > 0;

    public bool HasTowns => Towns.Count > 0;

    public IHideManager HideManager { get; }

    /// <summary>
    /// Shows the number of unlimited hides against the total number of towns in the plan, or the
    /// N/A label before any plan exists.
    /// </summary>
    public string HidesText
    {
        get
        {
            var plan = HideManager.LastPlan;
            if (plan is not null)
                return $"{plan.UnlimitedHides} / {plan.Towns.Count}";

            return Resources.Common_Lbl_NA;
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
        set => this.RaiseAndSetIfChanged(ref _isRunning, value);
    }

    public decimal? MinimumAmount
    {
        get => ConfigurationManager.Config.Hide.MinimumAmount;
        set
        {
            // A null value is stored as 0, and the cast to int truncates a fractional value, so
            // 12.7 becomes 12. The change event is raised even when the value is unchanged.
            ConfigurationManager.Config.Hide.MinimumAmount = (int)(value ?? 0);
            this.RaisePropertyChanged();
        }
    }

    public decimal? SilverReserve
    {
        get => ConfigurationManager.Config.Hide.SilverReserve;
        set
        {
            ConfigurationManager.Config.Hide.SilverReserve = (int)(value ?? 0);
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     The stored silver per town as a bar chart.
    /// </summary>
    public IReadOnlyList<ISeries> StoredSeries
    {
        get => _storedSeries;
        private set => this.RaiseAndSetIfChanged(ref _storedSeries, value);
    }

    /// <summary>Silver stored this session.</summary>
    public string StoredThisSession => HideManager.StoredThisSession.ToString("N0");

    public IReadOnlyList<Axis> StoredXAxes
    {
        get => _storedXAxes;
        private set => this.RaiseAndSetIfChanged(ref _storedXAxes, value);
    }

    public IReadOnlyList<Axis> StoredYAxes
    {
        get => _storedYAxes;
        private set => this.RaiseAndSetIfChanged(ref _storedYAxes, value);
    }

    public string TotalStored
    {
        get
        {
            var plan = HideManager.LastPlan;
            return plan?.TotalStored.ToString("N0") ?? Resources.Common_Lbl_NA;
        }
    }

    public IReadOnlyList<HideTownViewModel> Towns
    {
        get => _towns;
        private set => this.RaiseAndSetIfChanged(ref _towns, value);
    }

    public ReactiveCommand<string, RxVoid> RefreshDataCommand { get; }

    public ReactiveCommand<string, RxVoid> ToggleManagerCommand { get; }

    private void HandleBotNotification(BotNotification notification)
    {
        switch (notification.Type)
        {
            case BotNotificationType.State:
                // IsRunning is set only from State notifications, never by the toggle command
                // itself.
                IsRunning = notification.IsRunning;
                // Once the manager stops, the progress display returns to the start prompt.
                if (!notification.IsRunning)
                {
                    ResetProgress(Resources.Hide_Status_StartPrompt);
                }

                break;
            // The guarded case must come before the unguarded Progress case. A negative Progress
            // skips it and reaches the next case, which passes true and no value instead.
            case BotNotificationType.Progress when notification.Progress >= 0:
                OnProgressUpdated(false, notification.Progress, notification.Message, HideManager.NextIterationAt);
                break;
            case BotNotificationType.Progress:
                OnProgressUpdated(true, null, notification.Message, HideManager.NextIterationAt);
                break;
            case BotNotificationType.Success:
                // Success shows the report's message, or null when there is no report, and passes
                // no next-iteration time.
                OnProgressUpdated(true, null, notification.Report?.Message, null);
                _notificationService.ShowManagerNotification(NotificationCategory.Hide, notification);
                break;
            case BotNotificationType.Warning:
                _notificationService.ShowManagerNotification(NotificationCategory.Hide, notification);
                break;
            case BotNotificationType.Error:
                _notificationService.ShowManagerNotification(NotificationCategory.Hide, notification);
                break;
        }
    }

    private void OnGameFullyLoaded()
    {
        if (ConfigurationManager.Config.Hide.AutostartHide) {
            HideManager.Start();
        }
        else {
            RefreshDataAsync().FireAndForget();
        }
    }

    private void OnPlanChanged(HidePlan? plan)
    {
        // Every plan produces new row view models and the old rows are dropped. Each row reads its
        // enabled flag from the configuration on every access. A null plan gives an empty list.
        Towns = plan?.Towns.Select(t => new HideTownViewModel(ConfigurationManager, t)).ToList() ?? new List<HideTownViewModel>();

        RenderStoredChart(plan);
        RenderDistributionChart(plan);

        // These properties are computed from HideManager.LastPlan and have no backing fields, so
        // their change events must be raised here.
        this.RaisePropertyChanged(nameof(HasTowns));
        this.RaisePropertyChanged(nameof(HasStoredSilver));
        this.RaisePropertyChanged(nameof(TotalStored));
        this.RaisePropertyChanged(nameof(HidesText));
    }

    private async Task RefreshDataAsync()
    {
        // A refresh that starts while another is in progress, or while the manager is busy,
        // returns without doing anything or showing any message.
        if (IsRefreshing || HideManager.IsBusy)
        {
            return;
        }

        try
        {
            IsRefreshing = true;
            // While the manager is running, its own progress text stays in place and the refresh
            // messages are not shown.
            if (!IsRunning)
            {
                ProgressMessage = Resources.Hide_Status_Refreshing;
            }

            await HideManager.RefreshAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to load the hide data.", ex);
            ShowToast(Resources.Hide_Toast_RefreshFailed, NotificationType.Error);
        }
        finally
        {
            // The finally block always clears the flag, even after a failure, so a later refresh
            // is not blocked.
            IsRefreshing = false;
            if (!IsRunning)
            {
                ProgressMessage = Resources.Hide_Status_StartPrompt;
            }
        }
    }

    private void RenderDistributionChart(HidePlan? plan)
    {
        // Doughnut of the stored silver across towns (top few, rest grouped into "Others").
        var slices = (plan?.Towns.Where(t => t.Stored > 0).OrderByDescending(t => t.Stored) ?? Enumerable.Empty<TownHidePlan>()).ToList();
        // Towns with no stored silver are filtered out, and the rest are sorted by amount, largest
        // first. For example, with stored amounts 900, 800, 700, 600, 500, 400, 300 and 200, the
        // first six become slices and 300 + 200 gives an Others slice of 500.
        var series = slices.Take(DISTRIBUTION_TOP_TOWNS)
            .Select(t => CreateDistributionSlice(t.Town.Name, t.Stored))
            .ToList<ISeries>();
        // Summing as long keeps a large total of int Stored values from overflowing.
        var others = slices.Skip(DISTRIBUTION_TOP_TOWNS).Sum(t => (long)t.Stored);
        // An Others slice only appears when more than six towns have stored silver.
        if (others > 0) {
            series.Add(CreateDistributionSlice(Resources.Hide_Chart_Others, others));
        }

        DistributionSeries = series;
    }

    /// <summary>
    /// One silver column per town, in the plan's order, with the town names on the X axis.
    /// </summary>
    private void RenderStoredChart(HidePlan? plan)
    {
        // A null plan yields no columns and no labels.
        var towns = plan?.Towns ?? [];
        // The values and the labels come from the same list in the same order, so column i lines
        // up with label i.
        StoredSeries = [new ColumnSeries<int> { Values = towns.Select(t => t.Stored).ToArray(), Fill = new SolidColorPaint(_silverColor) }];
        StoredXAxes = [new Axis { Labels = towns.Select(t => t.Town.Name).ToArray() }];
        // MinLimit 0 keeps the Y axis starting at zero.
        StoredYAxes = [new Axis { MinLimit = 0, SeparatorsPaint = new SolidColorPaint(_separatorColor) }];
    }

    private void ShowToast(string message, NotificationType type)
    {
        // A null message is replaced with an empty string.
        _notificationService.Show(NotificationCategory.Hide, type, NotificationService.GetTypeTitle(type), message ?? string.Empty);
    }

    private void ToggleManager()
    {
        // The decision uses HideManager.IsRunning rather than the local IsRunning, which only
        // changes when a State notification arrives.
        if (HideManager.IsRunning) {
            HideManager.Stop();
            _notificationService.ShowToggled(NotificationCategory.Hide, false);
        }
        else {
            HideManager.Start();
            _notificationService.ShowToggled(NotificationCategory.Hide, true);
        }
    }

    /// <summary>
    /// Each slice is a pie series with a single value. InnerRadius turns the pie into a doughnut,
    /// and the tooltip shows the amount with thousands separators.
    /// </summary>
    private static PieSeries<long> CreateDistributionSlice(string name, long value) =>
        new()
        {
            Name = name,
            Values = new[] { value },
            InnerRadius = 60,
            ToolTipLabelFormatter = point => $"{point.Model:N0}",
        };
}
