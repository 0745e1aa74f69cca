using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using DynamicData;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.FarmingPage.Components;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using ReactiveUI;
using SkiaSharp;
using SukiUI.Dialogs;
using ILogger = GrepoBot.Engine.Interfaces.ILogger;

namespace GrepoBot.Client.Pages.FarmingPage;

/// <summary>
/// The farming page: the islands of the player's towns (with the user's own island names), the
/// chosen island's towns, start/stop and refresh of the farming manager with its progress and
/// counters, the farming settings, the farmed resources per day and the island's town resources.
/// The manager changes its counters on its own thread, so they are mirrored here on the UI thread.
/// </summary>
public class FarmingViewModel : ProgressViewModelBase
{
    private static readonly SolidColorPaint _labelsPaint = new(SKColors.Gray);
    private static readonly SolidColorPaint _separatorsPaint = new(new SKColor(45, 45, 48));

    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;
    private readonly ISukiDialogManager _dialogManager;
    private readonly IDatabaseManager _databaseManager;
    private readonly IGameDataManager _gameData;
    private readonly IFarmingManager _farmingManager;
    private readonly ReadOnlyObservableCollection<Island> _islands;

    public FarmingViewModel(ILogger logger, INotificationService notificationService, ISukiDialogManager dialogManager,
        IConfigurationManager configurationManager, IDatabaseManager databaseManager, IGameDataManager gameData,
        IFarmingManager farmingManager, VillageUpgradeViewModel villageUpgrade, IScheduler mainThreadScheduler)
        : base(mainThreadScheduler)
    {
        _logger = logger;
        _notificationService = notificationService;
        _dialogManager = dialogManager;
        _databaseManager = databaseManager;
        _gameData = gameData;
        _farmingManager = farmingManager;
        Settings = configurationManager;
        VillageUpgrade = villageUpgrade;

        ToggleCommand = CreateCommand(logger, Toggle);
        RefreshCommand = CreateCommand(logger, () => IsFarming ? Task.CompletedTask : LoadAsync(readGame: true));
        RenameIslandCommand = CreateCommand(logger, RenameIsland);

        // The chosen island stays while it exists; otherwise the first one is chosen.
        gameData.Player.Islands.Connect()
            .ObserveOn(mainThreadScheduler)
            .Bind(out _islands)
            .Subscribe(_ => SelectedIsland = SelectedIsland is not null && _islands.Contains(SelectedIsland) ? SelectedIsland : _islands.FirstOrDefault());

        farmingManager.WhenAnyValue(x => x.IsRunning, x => x.IsFarming, x => x.FarmedToday, x => x.TotalFarmed, x => x.SuccessfulRuns, x => x.NextRunAt)
            .ObserveOn(mainThreadScheduler)
            .Subscribe(values => (IsRunning, IsFarming, FarmedToday, TotalFarmed, SuccessfulRuns, NextRunAt) =
                (values.Property1, values.Property2, values.Property3, values.Property4, values.Property5, values.Property6));
        farmingManager.Notifications.ObserveOn(mainThreadScheduler).Subscribe(notification => HandleBotNotification(notification));

        MainWindowViewModel.GameFullyLoaded += () => OnGameFullyLoadedAsync().FireAndForget();
    }

    public IConfigurationManager Settings { get; }

    public VillageUpgradeViewModel VillageUpgrade { get; }

    public ReadOnlyObservableCollection<Island> Islands => _islands;

    public Island? SelectedIsland
    {
        get => field;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(Towns));
            LoadResourceChart();
        }
    }

    /// <summary>
    /// The chosen island's towns in farming order.
    /// </summary>
    public IEnumerable<Town>? Towns => SelectedIsland?.Towns;

    public Town? SelectedTown { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public int SelectedTownIndex { get; set => this.RaiseAndSetIfChanged(ref field, value); } = -1;

    public bool IsRunning { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public bool IsFarming { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public long FarmedToday { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public long TotalFarmed { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public int SuccessfulRuns { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public DateTime? NextRunAt { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    public IReadOnlyList<ISeries> HistorySeries { get; private set => this.RaiseAndSetIfChanged(ref field, value); } = [];

    public IReadOnlyList<Axis> HistoryXAxes { get; private set => this.RaiseAndSetIfChanged(ref field, value); } = [new Axis()];

    public IReadOnlyList<ISeries> ResourceSeries { get; private set => this.RaiseAndSetIfChanged(ref field, value); } = [];

    public IReadOnlyList<Axis> ResourceXAxes { get; private set => this.RaiseAndSetIfChanged(ref field, value); } = [new Axis()];

    /// <summary>
    /// A new axis for each chart that binds it; the amounts start at zero.
    /// </summary>
    public IReadOnlyList<Axis> YAxes => [new Axis { MinLimit = 0, LabelsPaint = _labelsPaint, SeparatorsPaint = _separatorsPaint }];

    public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> ToggleCommand { get; }

    public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> RefreshCommand { get; }

    public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> RenameIslandCommand { get; }

    private void HandleBotNotification(BotNotification notification)
    {
        switch (notification.Type)
        {
            case BotNotificationType.State:
                if (!notification.IsRunning)
                    ResetProgress(Resources.Common_Status_StartPrompt);
                break;
            case BotNotificationType.Progress:
                // -1 (indeterminate) is passed as 0, which the base shows as an indeterminate bar.
                OnProgressUpdated(notification.Progress >= 100, Math.Max(notification.Progress, 0), notification.Message, _farmingManager.NextRunAt);
                // At the end of a run the day's amount and the towns' resources have changed.
                if (notification.Progress >= 100)
                    LoadChartsAsync().FireAndForget();
                break;
            case BotNotificationType.Info:
            case BotNotificationType.Success:
            case BotNotificationType.Warning:
            case BotNotificationType.Error:
                _notificationService.ShowManagerNotification(NotificationCategory.Farming, notification);
                break;
        }
    }

    private async Task OnGameFullyLoadedAsync()
    {
        // The login has read the towns and villages; the page adds the user's island names and the charts.
        await LoadAsync(readGame: false);
        if (Settings.Config.Farming.AutostartFarming)
            _farmingManager.Start();
    }

    private async Task LoadAsync(bool readGame)
    {
        try
        {
            if (readGame)
            {
                await _gameData.UpdatePlayerTownsAsync();
                await _gameData.UpdateVillagesAsync();
            }

            Dictionary<int, string> names = await _databaseManager.GetCustomIslandNamesAsync(_gameData.Player.Islands.Keys.ToList());
            foreach (Island island in _gameData.Player.Islands.Items)
            {
                if (names.TryGetValue(island.ID, out string? name))
                    island.UpdateCustomName(name);
            }

            await _farmingManager.LoadFarmedAsync();
            await LoadChartsAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to load the farming data.", ex);
            _notificationService.Show(NotificationCategory.Farming, NotificationType.Error, NotificationService.GetTypeTitle(NotificationType.Error), Resources.Farming_Toast_RefreshFailed);
        }
    }

    private async Task LoadChartsAsync()
    {
        var (dates, amounts) = await _databaseManager.GetFarmingHistoryAggregatedAsync();
        HistorySeries =
        [
            new ColumnSeries<long> { Name = Resources.Farming_Chart_Farmed, Values = amounts, Fill = new SolidColorPaint(SKColors.Goldenrod.WithAlpha(180)) }
        ];
        HistoryXAxes = [new Axis { Labels = dates, LabelsPaint = _labelsPaint, SeparatorsPaint = _separatorsPaint }];
        LoadResourceChart();
    }

    private void LoadResourceChart()
    {
        List<Town> towns = SelectedIsland?.Towns.ToList() ?? [];
        ResourceSeries =
        [
            CreateResourceSeries(Resources.Farming_Chart_Wood, towns, Resource.Wood, SKColors.SandyBrown),
            CreateResourceSeries(Resources.Farming_Chart_Stone, towns, Resource.Stone, SKColors.LightSlateGray),
            CreateResourceSeries(Resources.Farming_Chart_Iron, towns, Resource.Iron, SKColors.Silver)
        ];
        ResourceXAxes = [new Axis { Labels = towns.Select(town => town.Name).ToList(), LabelsPaint = _labelsPaint, SeparatorsPaint = _separatorsPaint }];
        // Both charts take new amount axes: an axis first measured without values shows no labels later.
        this.RaisePropertyChanged(nameof(YAxes));
    }

    private static ColumnSeries<int> CreateResourceSeries(string name, List<Town> towns, Resource resource, SKColor color) =>
        new() { Name = name, Values = towns.Select(town => town.GetResource(resource)).ToList(), Fill = new SolidColorPaint(color) };

    private void RenameIsland()
    {
        if (SelectedIsland is not { } island)
            return;

        var nameBox = new TextBox { Text = island.Name, PlaceholderText = Resources.Farming_Placeholder_IslandName, MinWidth = 320 };
        _dialogManager.CreateDialog()
            .WithTitle(Resources.Farming_Tooltip_RenameIsland)
            .WithContent(nameBox)
            .WithActionButton(Resources.Common_Btn_Save, _ => RenameIslandAsync(island, nameBox.Text).FireAndForget(), dismissOnClick: true)
            .WithActionButton(Resources.Common_Btn_Cancel, _ => { }, dismissOnClick: true)
            .Dismiss().ByClickingBackground()
            .TryShow();
    }

    private async Task RenameIslandAsync(Island island, string? name)
    {
        // An empty name gives the island its own name back.
        if (string.IsNullOrWhiteSpace(name))
            await _databaseManager.DeleteIslandNameAsync(island.ID);
        else
            await _databaseManager.SaveIslandNameAsync(island.ID, name.Trim());
    }

    private void Toggle()
    {
        // The manager's own state decides whether to stop or start.
        bool start = !_farmingManager.IsRunning;
        if (start)
            _farmingManager.Start();
        else
            _farmingManager.Stop();

        _notificationService.ShowToggled(NotificationCategory.Farming, start);
    }
}
