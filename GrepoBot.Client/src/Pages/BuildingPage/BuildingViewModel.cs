/*
 * Backs the building page by keeping observable lists of towns, building templates and each town's
 * in-game and bot orders bound to the UI, and by turning user commands into calls on the building
 * manager. The constructor builds DynamicData pipelines that filter, sort and move changes onto
 * the main-thread scheduler before binding them. Selecting a town re-targets both order lists and
 * the building grid. Template create, edit and duplicate all go through one editor dialog whose
 * saved draft reaches the manager only after the dialog closes. Manager notifications drive the
 * running flag, the progress bar and toasts.
 */
using Avalonia.Controls.Notifications;
using Avalonia.Platform.Storage;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using GrepoBot.Client.Common;
using GrepoBot.Client.Common.Notifications;
using GrepoBot.Client.Pages.BuildingPage.Components;
using GrepoBot.Client.Pages.BuildingPage.Dialogs;
using GrepoBot.Client.Utils;
using GrepoBot.Engine.Exceptions;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using SukiUI.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace GrepoBot.Client.Pages.BuildingPage
{
    public class BuildingViewModel : ProgressViewModelBase
    {
        /// <summary>
        /// Shared by the import and export pickers, so both offer only files with the template
        /// extension.
        /// </summary>
        static readonly FilePickerFileType _templateFileType = new(Resources.BuildingTemplate_FileType_Name)
        {
            Patterns = ["*.gbtemplate"]
        };

        readonly ISukiDialogManager _dialogManager;
        /// <summary>
        /// Used to queue the selection restore in MoveSelectedBotOrder behind the list move.
        /// </summary>
        readonly IScheduler _mainThreadScheduler;

        /// <summary>
        /// The four displayed collections are assigned by Bind in the constructor and only change
        /// through their pipelines.
        /// </summary>
        ReadOnlyObservableCollection<BuildingOrder> _displayedBotOrders;
        ReadOnlyObservableCollection<BuildingTemplate> _displayedBuildingTemplates;
        ReadOnlyObservableCollection<BuildingOrder> _displayedInGameOrders;
        ReadOnlyObservableCollection<Town> _displayedTowns;
        readonly ILogger _logger;
        readonly Player _player;
        readonly INotificationService _notificationService;
        int _activeUpgradesCount;
        /// <summary>
        /// Kept for the page's lifetime and switched to the selected town through ChangeTown rather
        /// than replaced.
        /// </summary>
        BuildingGridViewModel _buildingGridVm = new();
        int _buildingTemplatesCount;
        bool _isBuildingRunning;
        string _searchText;
        BuildingOrder _selectedBotOrder;
        BuildingTemplate _selectedBuildingTemplate;
        Town _selectedTown;
        int _totalTownsCount;

        public BuildingViewModel(
            ISukiDialogManager dialogManager,
            INotificationService notificationService,
            ILogger logger,
            Player player,
            IBuildingManager buildingManager,
            IConfigurationManager configurationManager,
            AutoCompleteViewModel autoCompleteViewModel,
            IScheduler mainThreadScheduler)
            : base(mainThreadScheduler)
        {
            _dialogManager = dialogManager;
            _mainThreadScheduler = mainThreadScheduler;
            _notificationService = notificationService;
            _logger = logger;
            _player = player;
            BuildingManager = buildingManager;
            AutoComplete = autoCompleteViewModel;

            // The search text starts as an empty string, so the first filter built from it accepts
            // every town.
            SearchText = string.Empty;

            // Commands without a parameter go through the base class helper with the logger;
            // commands that take an order, template or town are created directly.
            ToggleBuildingCommand = CreateCommand(logger, ToggleBuilding);
            DeleteBotOrderCommand = ReactiveCommand.Create<BuildingOrder>(DeleteBotOrder);
            ClearBotOrdersCommand = CreateCommand(logger, ClearBotOrders);
            MoveBuildingOrderUpCommand = CreateCommand(logger, MoveBotOrderUp);
            MoveBuildingOrderDownCommand = CreateCommand(logger, MoveBotOrderDown);
            RefreshDataCommand = CreateCommand(logger, RefreshDataAsync);
            CreateBuildingTemplateCommand = CreateCommand(logger, CreateBuildingTemplate);
            ImportBuildingTemplatesCommand = CreateCommand(logger, PickAndImportBuildingTemplatesAsync);
            EditBuildingTemplateCommand = ReactiveCommand.Create<BuildingTemplate>(EditBuildingTemplate);
            DuplicateBuildingTemplateCommand = ReactiveCommand.Create<BuildingTemplate>(DuplicateBuildingTemplate);
            ExportBuildingTemplateCommand = ReactiveCommand.CreateFromTask<BuildingTemplate>(ExportBuildingTemplateAsync);
            DeleteBuildingTemplateCommand = ReactiveCommand.Create<BuildingTemplate>(DeleteBuildingTemplate);
            RemoveTownTemplateCommand = ReactiveCommand.Create<Town>(RemoveTownTemplate);

            Configuration = configurationManager.Config.Building;

            // Autostart sets the running flag first and then toggles the manager, which also shows
            // the toggle toast and, if the manager ends up stopped, resets the progress bar.
            MainWindowViewModel.GameFullyLoaded += () =>
            {
                if (Configuration.AutostartBuilding)
                {
                    IsBuildingRunning = true;
                    ToggleBuilding();
                }
            };

            // AutoRefresh on Name re-sorts a template when it is renamed, not only when one is
            // added or removed; the count is read after the change reaches the bound list on the
            // main thread.
            BuildingManager.BuildingTemplates
                .Connect()
                .AutoRefresh(t => t.Name)
                .Sort(SortExpressionComparer<BuildingTemplate>.Ascending(static t => t.Name))
                .ObserveOn(mainThreadScheduler)
                .Bind(out _displayedBuildingTemplates)
                .Subscribe(_ => BuildingTemplatesCount = _displayedBuildingTemplates.Count);

            BuildingManager.Notifications
                .ObserveOn(mainThreadScheduler)
                .Subscribe(HandleBotNotification);

            // Throttling waits for 250 ms of quiet typing before a new filter is built, so each
            // keystroke does not re-filter the town list.
            var townFilter = this.WhenAnyValue(x => x.SearchText)
                .Throttle(TimeSpan.FromMilliseconds(250), TaskPoolScheduler.Default)
                .Select(BuildFilter);

            // AutoRefresh with no property re-evaluates a town on any property change, so the
            // filter, sort order and active-upgrade count follow live town data.
            _player.Towns
                .Connect()
                .AutoRefresh()
                .Filter(townFilter)
                .SortBy(t => t.Name, SortDirection.Ascending)
                .ObserveOn(mainThreadScheduler)
                .Bind(out _displayedTowns)
                .Subscribe(_ =>
                {
                    // Both counts are taken from the filtered list, so they describe the towns
                    // matching the search, not every town of the player.
                    TotalTownsCount = _displayedTowns.Count;
                    ActiveUpgradesCount = _displayedTowns.Count(t => t.BuildingQueue.CurrentInGameOrder != null);
                });

            // Switch keeps only the latest selected town's in-game queue subscribed; a null town
            // yields an empty change set in place of a queue.
            this.WhenAnyValue(x => x.SelectedTown)
                .Select(town => town?.BuildingQueue.InGameBuildingOrders.Connect() ?? Observable.Return(ChangeSet<BuildingOrder>.Empty))
                .Switch()
                .ObserveOn(mainThreadScheduler)
                .Bind(out _displayedInGameOrders)
                .Subscribe();

            // Same pattern as the in-game list, applied to the bot's own queue of the selected
            // town.
            this.WhenAnyValue(x => x.SelectedTown)
                .Select(town => town?.BuildingQueue.BotBuildingOrders.Connect() ?? Observable.Return(ChangeSet<BuildingOrder>.Empty))
                .Switch()
                .ObserveOn(mainThreadScheduler)
                .Bind(out _displayedBotOrders)
                .Subscribe();
        }

        public int ActiveUpgradesCount
        {
            get => _activeUpgradesCount;
            set => this.RaiseAndSetIfChanged(ref _activeUpgradesCount, value);
        }

        public AutoCompleteViewModel AutoComplete { get; }

        public BuildingGridViewModel BuildingGridVm
        {
            get => _buildingGridVm;
            set => this.RaiseAndSetIfChanged(ref _buildingGridVm, value);
        }

        public IBuildingManager BuildingManager { get; }

        /// <summary>
        /// HasBuildingTemplates is computed from this count, so its change is raised by hand after
        /// every set.
        /// </summary>
        public int BuildingTemplatesCount
        {
            get => _buildingTemplatesCount;
            set
            {
                this.RaiseAndSetIfChanged(ref _buildingTemplatesCount, value);
                this.RaisePropertyChanged(nameof(HasBuildingTemplates));
            }
        }

        public BuildingConfiguration Configuration { get; }

        public ReactiveCommand<BuildingOrder, ReactiveUI.Primitives.RxVoid> DeleteBotOrderCommand { get; }

        public ReadOnlyObservableCollection<BuildingOrder> DisplayedBotOrders => _displayedBotOrders;

        public ReadOnlyObservableCollection<BuildingTemplate> DisplayedBuildingTemplates => _displayedBuildingTemplates;

        public ReadOnlyObservableCollection<BuildingOrder> DisplayedInGameOrders => _displayedInGameOrders;

        public ReadOnlyObservableCollection<Town> DisplayedTowns => _displayedTowns;

        public bool HasBuildingTemplates => BuildingTemplatesCount > 0;

        public bool IsBuildingRunning
        {
            get => _isBuildingRunning;
            set => this.RaiseAndSetIfChanged(ref _isBuildingRunning, value);
        }

        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        public BuildingOrder SelectedBotOrder
        {
            get => _selectedBotOrder;
            set => this.RaiseAndSetIfChanged(ref _selectedBotOrder, value);
        }

        public BuildingTemplate SelectedBuildingTemplate
        {
            get => _selectedBuildingTemplate;
            set => this.RaiseAndSetIfChanged(ref _selectedBuildingTemplate, value);
        }

        /// <summary>
        /// OnSelectedTownChanged runs on every set, even when the same town is set again and no
        /// change is raised.
        /// </summary>
        public Town SelectedTown
        {
            get => _selectedTown;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedTown, value);
                OnSelectedTownChanged();
            }
        }

        public int TotalTownsCount
        {
            get => _totalTownsCount;
            set => this.RaiseAndSetIfChanged(ref _totalTownsCount, value);
        }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> ToggleBuildingCommand { get; set; }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> MoveBuildingOrderUpCommand { get; set; }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> MoveBuildingOrderDownCommand { get; set; }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> RefreshDataCommand { get; set; }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> ClearBotOrdersCommand { get; }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> CreateBuildingTemplateCommand { get; }

        public ReactiveCommand<string, ReactiveUI.Primitives.RxVoid> ImportBuildingTemplatesCommand { get; }

        public ReactiveCommand<BuildingTemplate, ReactiveUI.Primitives.RxVoid> EditBuildingTemplateCommand { get; }

        public ReactiveCommand<BuildingTemplate, ReactiveUI.Primitives.RxVoid> DuplicateBuildingTemplateCommand { get; }

        public ReactiveCommand<BuildingTemplate, ReactiveUI.Primitives.RxVoid> ExportBuildingTemplateCommand { get; }

        public ReactiveCommand<BuildingTemplate, ReactiveUI.Primitives.RxVoid> DeleteBuildingTemplateCommand { get; }

        public ReactiveCommand<Town, ReactiveUI.Primitives.RxVoid> RemoveTownTemplateCommand { get; }

        /// <summary>
        /// The selected template is read once into a local so the assignment uses the template
        /// selected when the call began; with none selected only an error dialog is shown.
        /// </summary>
        public async Task AssignBuildingTemplateToTowns(IList<Town> towns)
        {
            var selectedTemplate = SelectedBuildingTemplate;

            if (selectedTemplate is null)
            {
                ShowErrorDialog(
                    Resources.Building_Dialog_NoTemplateSelected_Title,
                    Resources.Building_Dialog_NoTemplateSelected_Content);
                return;
            }

            await AssignBuildingTemplateToTowns(towns, selectedTemplate);
        }

        /// <summary>
        /// An empty town list shows an error dialog and never reaches the manager.
        /// </summary>
        public async Task AssignBuildingTemplateToTowns(IList<Town> towns, BuildingTemplate template)
        {
            if (towns.Count == 0)
            {
                ShowErrorDialog(
                    Resources.Building_Dialog_NoTownsSelected_Title,
                    Resources.Building_Dialog_NoTownsSelected_Content);
                return;
            }

            // The log entry and toast follow only after the manager call completes. A failed
            // assignment is logged and shown instead, since the view's handlers cannot show it.
            try
            {
                await BuildingManager.AssignBuildingTemplateToTownsAsync(towns, template);
            }
            catch (Exception exception)
            {
                _logger.Error($"Failed to assign building template [{template.Name}].", exception);
                ShowErrorDialog(
                    Resources.Building_Dialog_AssignTemplate_Failed_Title,
                    string.Format(Resources.Building_Dialog_AssignTemplate_Failed_Content, template.Name, exception.Message));
                return;
            }

            // The count in the log and toast is the number of towns passed in, for example 4 for
            // four selected towns.
            _logger.Info($"Assigned building template [{template.Name}] to {towns.Count} towns.");
            ShowToast(
                Resources.Building_Toast_AssignTemplate_Title,
                string.Format(Resources.Building_Toast_AssignTemplate_Content, template.Name, towns.Count),
                NotificationType.Success);
        }

        /// <summary>
        /// Each file is imported on its own, so one bad file does not stop the rest. With three
        /// files where two import and one fails, the toast names the two templates and the error
        /// dialog lists the one failure, so both can appear.
        /// </summary>
        public async Task ImportBuildingTemplatesAsync(IReadOnlyList<IStorageFile> files)
        {
            // An empty file list returns without a toast or dialog.
            if (files.Count == 0)
            {
                return;
            }

            var importedTemplates = new List<BuildingTemplate>();
            var failures = new List<string>();

            foreach (var file in files)
            {
                try
                {
                    await using var stream = await file.OpenReadAsync();
                    importedTemplates.Add(await BuildingManager.ImportBuildingTemplateAsync(stream));
                }
                catch (TemplateFormatException exception)
                {
                    _logger.Warn($"Building template file [{file.Name}] could not be imported: {exception.Message}");
                    failures.Add($"• {file.Name}: {exception.Message}");
                }
                catch (Exception exception)
                {
                    _logger.Error($"Failed to import building template file [{file.Name}].", exception);
                    failures.Add($"• {file.Name}: {exception.Message}");
                }
            }

            if (importedTemplates.Count > 0)
            {
                // The last template imported becomes the selection.
                SelectedBuildingTemplate = importedTemplates[^1];

                var templateNames = string.Join(", ", importedTemplates.Select(static t => $"'{t.Name}'"));
                ShowToast(
                    Resources.Building_Toast_ImportTemplate_Success_Title,
                    string.Format(Resources.Building_Toast_ImportTemplate_Success_Content, templateNames),
                    NotificationType.Success);
            }

            if (failures.Count > 0)
            {
                var message = Resources.Building_Dialog_ImportTemplate_Failed_Content
                              + Environment.NewLine
                              + Environment.NewLine
                              + string.Join(Environment.NewLine, failures);
                ShowErrorDialog(Resources.Building_Dialog_ImportTemplate_Failed_Title, message);
            }
        }

        /// <summary>
        /// Only towns whose bot queue is not empty are kept and counted. For towns holding 3, 0 and
        /// 2 orders the dialog asks about 5 orders and the confirmation clears just the two
        /// non-empty towns; with 0 in total no dialog is shown.
        /// </summary>
        public void RequestClearBotOrders(IReadOnlyList<Town> towns)
        {
            var townsWithOrders = towns
                .Where(town => !town.BuildingQueue.IsBotQueueEmpty)
                .ToList();

            var totalOrdersCount = townsWithOrders.Sum(town => town.BuildingQueue.BotBuildingOrders.Count);
            if (totalOrdersCount == 0)
            {
                return;
            }

            _dialogManager.CreateDialog()
                .OfType(NotificationType.Warning)
                .WithTitle(Resources.Building_Dialog_ClearBotQueue_Title)
                .WithContent(string.Format(Resources.Building_Dialog_ClearBotQueue_Content, totalOrdersCount))
                .WithActionButton(
                    Resources.Common_Btn_Yes,
                    _ => OnClearBotOrdersConfirmed(townsWithOrders), true)
                .WithActionButton(
                    Resources.Common_Btn_No,
                    _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShow();
        }

        /// <summary>
        /// Only towns that have a template are kept. A single town gets a message naming its
        /// template and town, several get a message with their count, and none means no dialog.
        /// </summary>
        public void RequestRemoveTemplate(IReadOnlyList<Town> towns)
        {
            var assignedTowns = towns
                .Where(town => town.BuildingTemplate is not null)
                .ToList();

            if (assignedTowns.Count == 0)
            {
                return;
            }

            var content = assignedTowns.Count == 1
                ? string.Format(
                    Resources.Building_Dialog_RemoveTemplate_Content_Single,
                    assignedTowns[0].BuildingTemplate?.Name,
                    assignedTowns[0].Name)
                : string.Format(
                    Resources.Building_Dialog_RemoveTemplate_Content_Multiple,
                    assignedTowns.Count);

            _dialogManager.CreateDialog()
                .OfType(NotificationType.Warning)
                .WithTitle(Resources.Building_Dialog_RemoveTemplate_Title)
                .WithContent(content)
                .WithActionButton(
                    Resources.Building_Menu_RemoveTemplate,
                    _ => OnRemoveTemplateConfirmed(assignedTowns), true)
                .WithActionButton(
                    Resources.Common_Btn_No,
                    _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShow();
        }

        /// <summary>
        /// The order is built from the building's name, the requested upgrade type and the selected
        /// town's ID, and is put on that town's queue directly; without a selected town, a building
        /// or a non-blank name nothing is queued.
        /// </summary>
        public void OnUpgradeRequested(Building building, UpgradeType upgradeType)
        {
            if (SelectedTown?.BuildingQueue?.BotBuildingOrders is null || building is null || string.IsNullOrWhiteSpace(building.Name.ToString()))
            {
                return;
            }

            var botBuildingOrder = new BuildingOrder
            {
                Building = building.Name,
                UpgradeType = upgradeType,
                TownId = SelectedTown.ID
            };

            SelectedTown.BuildingQueue.Enqueue(botBuildingOrder);
        }

        /// <summary>
        /// A null, empty or whitespace search accepts every town; otherwise a town matches when its
        /// name contains the text in any letter case, so "ath" matches "Athens".
        /// </summary>
        static Func<Town, bool> BuildFilter(string? searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return _ => true;
            }

            return town => town.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Has a side effect: when no order is selected it shows an error dialog before returning
        /// false.
        /// </summary>
        bool CanMoveBotOrder()
        {
            if (SelectedBotOrder is null)
            {
                _dialogManager.CreateDialog()
                    .OfType(NotificationType.Error)
                    .WithTitle(Resources.Building_Toast_NoOrderSelected_Title)
                    .WithContent(Resources.Building_Toast_NoOrderSelected_Content)
                    .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                    .Dismiss().ByClickingBackground()
                    .TryShow();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears only the selected town's bot queue and asks for no confirmation, unlike
        /// RequestClearBotOrders.
        /// </summary>
        void ClearBotOrders()
        {
            if (SelectedTown is null)
            {
                return;
            }
            BuildingManager.ClearBotBuildingOrders(SelectedTown);
        }

        void DeleteBotOrder(BuildingOrder order)
        {
            if (order is null || SelectedTown is null)
            {
                return;
            }
            BuildingManager.DeleteBotBuildingOrder(SelectedTown, order);
        }

        /// <summary>
        /// Each town's order count is read before its queue is cleared, since clearing would leave
        /// nothing to count; the toast shows the sum.
        /// </summary>
        void OnClearBotOrdersConfirmed(IReadOnlyList<Town> towns)
        {
            var clearedOrdersCount = 0;

            foreach (var town in towns)
            {
                clearedOrdersCount += town.BuildingQueue.BotBuildingOrders.Count;
                BuildingManager.ClearBotBuildingOrders(town);
            }

            _logger.Info($"Cleared {clearedOrdersCount} queued bot orders in {towns.Count} towns.");
            ShowToast(
                Resources.Building_Toast_ClearBotQueue_Title,
                string.Format(Resources.Building_Toast_ClearBotQueue_Content, clearedOrdersCount),
                NotificationType.Success);
        }

        async void OnRemoveTemplateConfirmed(IReadOnlyList<Town> towns)
        {
            try
            {
                var removedCount = await BuildingManager.RemoveBuildingTemplateFromTownsAsync(towns);
                // Nothing was removed, so no toast is shown.
                if (removedCount == 0)
                {
                    return;
                }

                // With exactly one removal the toast names the first town of the list it was
                // given.
                var content = removedCount == 1
                    ? string.Format(Resources.Building_Toast_RemoveTemplate_Content_Single, towns[0].Name)
                    : string.Format(Resources.Building_Toast_RemoveTemplate_Content_Multiple, removedCount);

                ShowToast(Resources.Building_Toast_RemoveTemplate_Title, content, NotificationType.Success);
            }
            catch (Exception exception)
            {
                _logger.Error("Failed to remove the building template from the selected towns.", exception);
                ShowErrorDialog(
                    Resources.Building_Dialog_RemoveTemplate_Failed_Title,
                    Resources.Building_Dialog_RemoveTemplate_Failed_Content);
            }
        }

        /// <summary>
        /// A single town goes through the same confirmation dialog as a multi-town request.
        /// </summary>
        void RemoveTownTemplate(Town town)
        {
            if (town is null)
            {
                return;
            }

            RequestRemoveTemplate([town]);
        }

        /// <summary>
        /// This maps manager notifications onto the progress display. Error and Warning switch the
        /// bar to indeterminate and clear the next-iteration time.
        /// </summary>
        void HandleBotNotification(BotNotification notification)
        {
            switch (notification.Type)
            {
                case BotNotificationType.State:
                    IsBuildingRunning = notification.IsRunning;
                    if (!notification.IsRunning)
                    {
                        // A stopped state puts the progress display back to its start prompt.
                        ResetProgress(Resources.Building_Status_StartPrompt);
                    }

                    break;

                // Progress -1 means the manager cannot tell how far it is; it shows as an
                // indeterminate bar like 0.
                case BotNotificationType.Progress:
                    // The next-iteration time is read from the manager when the progress
                    // notification is handled.
                    OnProgressUpdated(
                        finished: false,
                        progressPercentage: Math.Max(notification.Progress, 0),
                        message: notification.Message,
                        nextIterationAt: BuildingManager.NextIterationAt);
                    break;

                case BotNotificationType.Error:
                case BotNotificationType.Warning:
                    OnProgressUpdated(
                        finished: false,
                        progressPercentage: 0,
                        message: notification.Report?.Message,
                        nextIterationAt: default);

                    _notificationService.ShowManagerNotification(NotificationCategory.Building, notification);
                    break;

                // Success can only clear the running flag, never set it.
                case BotNotificationType.Success:
                    if (!notification.IsRunning)
                    {
                        IsBuildingRunning = false;
                    }

                    _notificationService.ShowManagerNotification(NotificationCategory.Building, notification);
                    break;

                case BotNotificationType.Info:
                    _notificationService.ShowManagerNotification(NotificationCategory.Building, notification);
                    break;
            }
        }

        /// <summary>
        /// An offset of 1 moves the order one place later in the queue and -1 one place earlier.
        /// </summary>
        void MoveBotOrderDown()
        {
            MoveSelectedBotOrder(1);
        }

        void MoveBotOrderUp()
        {
            MoveSelectedBotOrder(-1);
        }

        /// <summary>
        /// CanMoveBotOrder is evaluated first, so a missing selection shows its dialog even when no
        /// town is selected. Moving b up in [a, b, c] gives index 1 and target 0, so the list
        /// becomes [b, a, c]; moving a up gives target -1 and the list stays as it is.
        /// </summary>
        void MoveSelectedBotOrder(int offset)
        {
            var botOrder = SelectedBotOrder;
            var botOrders = SelectedTown?.BuildingQueue.BotBuildingOrders;
            if (!CanMoveBotOrder() || botOrder is null || botOrders is null)
            {
                return;
            }

            botOrders.Edit(list =>
            {
                var index = list.IndexOf(botOrder);
                var target = index + offset;
                if (index >= 0 && target >= 0 && target < list.Count)
                {
                    list.Move(index, target);
                }
            });

            // The captured order is reassigned so the selection stays on the moved order after the
            // list edit. The bound list drops its selection when the move reaches it on the UI
            // thread, so the reassignment is queued behind that move.
            _mainThreadScheduler.Schedule(() => SelectedBotOrder = botOrder);
        }

        /// <summary>
        /// Keeps the building grid showing the same town as the order lists.
        /// </summary>
        void OnSelectedTownChanged()
        {
            BuildingGridVm.ChangeTown(SelectedTown);
        }

        /// <summary>
        /// The success toast is shown only after the manager's refresh completes.
        /// </summary>
        async Task RefreshDataAsync()
        {
            await BuildingManager.RefreshDataAsync();
            ShowToast(Resources.Building_Toast_Refresh_Header, Resources.Building_Toast_Refresh_Content_Detail, NotificationType.Success);
        }

        /// <summary>
        /// Uses the same reset as a stopped-state notification.
        /// </summary>
        void StopProgressBarUpdate()
        {
            ResetProgress(Resources.Building_Status_StartPrompt);
        }

        /// <summary>
        /// IsRunning is read after Toggle, so the toast and the progress reset follow the manager's
        /// new state.
        /// </summary>
        void ToggleBuilding()
        {
            BuildingManager.Toggle();
            _notificationService.ShowToggled(NotificationCategory.Building, BuildingManager.IsRunning);

            if (!BuildingManager.IsRunning)
            {
                StopProgressBarUpdate();
            }
        }

        /// <summary>
        /// A new empty template is opened in Create mode; nothing is stored unless the editor is
        /// saved.
        /// </summary>
        void CreateBuildingTemplate()
        {
            OpenTemplateEditor(new BuildingTemplate(), TemplateEditorMode.Create);
        }

        /// <summary>
        /// Deletion happens only from the Yes button; No and a background click close the dialog
        /// without action.
        /// </summary>
        void DeleteBuildingTemplate(BuildingTemplate template)
        {
            if (template is null)
            {
                return;
            }

            _dialogManager.CreateDialog()
                .OfType(NotificationType.Warning)
                .WithTitle(Resources.Building_Dialog_DeleteTemplate_Title)
                .WithContent(string.Format(Resources.Building_Dialog_DeleteTemplate_Content, template.Name))
                .WithActionButton(
                    Resources.Common_Btn_Yes,
                    _ => OnDeleteBuildingTemplateConfirmed(template), true)
                .WithActionButton(
                    Resources.Common_Btn_No,
                    _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShow();
        }

        /// <summary>
        /// A false result from the manager and a thrown exception both fall through to the same
        /// error dialog; only the exception is logged.
        /// </summary>
        async void OnDeleteBuildingTemplateConfirmed(BuildingTemplate template)
        {
            try
            {
                if (await BuildingManager.DeleteBuildingTemplateAsync(template))
                {
                    ShowToast(
                        Resources.Building_Toast_DeleteTemplate_Success_Title,
                        string.Format(Resources.Building_Toast_DeleteTemplate_Success_Content, template.Name),
                        NotificationType.Success);
                    return;
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Failed to delete building template [{template.Name}].", exception);
            }

            ShowErrorDialog(
                Resources.Building_Dialog_DeleteTemplate_Failed_Title,
                string.Format(Resources.Building_Dialog_DeleteTemplate_Failed_Content, template.Name));
        }

        /// <summary>
        /// The manager builds the copy, and the copy is stored only if the editor is saved.
        /// </summary>
        void DuplicateBuildingTemplate(BuildingTemplate template)
        {
            if (template is null)
            {
                return;
            }

            OpenTemplateEditor(BuildingManager.CreateBuildingTemplateDuplicate(template), TemplateEditorMode.Duplicate);
        }

        /// <summary>
        /// The editor works on a clone, so changes made in the dialog do not touch the listed
        /// template until the save goes through the manager.
        /// </summary>
        void EditBuildingTemplate(BuildingTemplate template)
        {
            if (template is null)
            {
                return;
            }

            OpenTemplateEditor(template.Clone(), TemplateEditorMode.Edit);
        }

        /// <summary>
        /// A null file from the save picker means no file was chosen, and the method returns
        /// without a toast.
        /// </summary>
        async Task ExportBuildingTemplateAsync(BuildingTemplate template)
        {
            if (template is null)
            {
                return;
            }

            try
            {
                var file = await FilePickerUtilities.SaveFileAsync(
                    Resources.Building_Picker_ExportTemplate_Title,
                    template.Name,
                    ".gbtemplate",
                    _templateFileType);
                if (file is null)
                {
                    return;
                }

                await using (var stream = await file.OpenWriteAsync())
                {
                    // Truncating a seekable stream first keeps a shorter export from leaving the
                    // tail of an older, longer file behind.
                    if (stream.CanSeek)
                    {
                        stream.SetLength(0);
                    }
                    await BuildingManager.ExportBuildingTemplateAsync(template, stream);
                }

                // The toast comes after the using block, so the stream has been disposed before
                // success is shown.
                ShowToast(
                    Resources.Building_Toast_ExportTemplate_Success_Title,
                    string.Format(Resources.Building_Toast_ExportTemplate_Success_Content, template.Name, file.Name),
                    NotificationType.Success);
            }
            catch (Exception exception)
            {
                _logger.Error($"Failed to export building template [{template.Name}].", exception);
                ShowErrorDialog(
                    Resources.Building_Dialog_ExportTemplate_Failed_Title,
                    string.Format(Resources.Building_Dialog_ExportTemplate_Failed_Content, template.Name, exception.Message));
            }
        }

        /// <summary>
        /// The picker's result, including an empty list, is handed straight to
        /// ImportBuildingTemplatesAsync.
        /// </summary>
        async Task PickAndImportBuildingTemplatesAsync()
        {
            await ImportBuildingTemplatesAsync(await FilePickerUtilities.OpenFilesAsync(
                Resources.Building_Picker_ImportTemplate_Title,
                _templateFileType));
        }

        /// <summary>
        /// The template returned by the manager, not the draft, becomes the selection. Edit mode
        /// gets the update toast; Create and Duplicate share the create toast.
        /// </summary>
        async Task SaveBuildingTemplateAsync(BuildingTemplate draft, TemplateEditorMode mode)
        {
            try
            {
                var template = await BuildingManager.SaveBuildingTemplateAsync(draft);
                SelectedBuildingTemplate = template;

                if (mode == TemplateEditorMode.Edit)
                {
                    ShowToast(
                        Resources.Building_Toast_UpdateTemplate_Success_Title,
                        string.Format(Resources.Building_Toast_UpdateTemplate_Success_Content, template.Name),
                        NotificationType.Success);
                }
                else
                {
                    ShowToast(
                        Resources.Building_Toast_CreateTemplate_Success_Title,
                        string.Format(Resources.Building_Toast_CreateTemplate_Success_Content, template.Name),
                        NotificationType.Success);
                }
            }
            catch (Exception exception)
            {
                // The error names the draft, since no stored template was returned.
                _logger.Error($"Failed to save building template [{draft.Name}].", exception);
                ShowErrorDialog(
                    Resources.Building_Dialog_SaveTemplate_Failed_Title,
                    string.Format(Resources.Building_Dialog_SaveTemplate_Failed_Content, draft.Name, exception.Message));
            }
        }

        /// <summary>
        /// One Close button and a background click both dismiss the dialog; it carries no action.
        /// </summary>
        void ShowErrorDialog(string title, string content)
        {
            _dialogManager.CreateDialog()
                .OfType(NotificationType.Error)
                .WithTitle(title)
                .WithContent(content)
                .WithActionButton(Resources.Common_Btn_Close, _ => { }, true)
                .Dismiss().ByClickingBackground()
                .TryShow();
        }

        /// <summary>
        /// Saving happens in the dismiss handler, and only when the dialog's view model reports
        /// IsSaved; the template and mode are taken back from that view model, so a closed, unsaved
        /// dialog changes nothing.
        /// </summary>
        void OpenTemplateEditor(BuildingTemplate draft, TemplateEditorMode mode)
        {
            _dialogManager.CreateDialog()
                .WithViewModel(dialog => new EditTemplateDialogViewModel(dialog, draft, mode))
                .OnDismissedAsync(async dialog =>
                {
                    if (dialog.ViewModel is EditTemplateDialogViewModel { IsSaved: true } viewModel)
                    {
                        await SaveBuildingTemplateAsync(viewModel.Template, viewModel.Mode);
                    }
                })
                .TryShow();
        }

        /// <summary>
        /// Every toast from this page is sent under the Building category.
        /// </summary>
        void ShowToast(string title, string content, NotificationType type)
        {
            _notificationService.Show(NotificationCategory.Building, type, title, content);
        }
    }
}
