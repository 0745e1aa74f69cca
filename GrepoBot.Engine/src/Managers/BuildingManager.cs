/*
 * Keeps the player's building templates and their town assignments in step between an in-memory
 * observable list, the database and the town objects, and runs the periodic building loop.
 * InitializeAsync has to fill that list before town assignments can be linked, because linking
 * looks templates up by ID in it. The list is shared state: saving, importing, duplicating,
 * deleting and name deduplication all read or change it. Each iteration walks every town and fills
 * its in-game queue one order at a time. It tries the town's own bot orders first, then the
 * assigned template's build-up candidates, then its tear-down candidates. Every attempt passes
 * through TryToProcessOrderAsync, which checks preconditions, sends the request and records the
 * result locally.
 */
using DynamicData;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

public class BuildingManager : ManagerBase, IBuildingManager
{
    #region Fields

    private IGameDataManager gameDataManager;
    private IDatabaseManager databaseManager;
    private IConfigurationManager configurationManager;
    private Player player;
    /// <summary>
    /// In-memory mirror of the stored templates. FindTemplate and GetUniqueTemplateName search it,
    /// and BuildingTemplates exposes it read-only.
    /// </summary>
    private readonly SourceList<BuildingTemplate> _buildingTemplates;
    /// <summary>
    /// One shared generator, used both for the wait between iterations and for the delay before
    /// each request.
    /// </summary>
    private readonly Random _random;
    /// <summary>
    /// Both counters are raised only through IncrementBuildingsPlaced, and only after the server
    /// accepted an order.
    /// </summary>
    private int buildingsPlacedThisSession;
    private int buildingsPlacedToday;

    #endregion

    #region Constructors

    public BuildingManager(
        ILogger logger,
        IGameDataManager gameDataManager,
        IDatabaseManager databaseManager,
        IConfigurationManager configurationManager,
        Player player)
        : base(logger)
    {
        this.gameDataManager = gameDataManager;
        this.databaseManager = databaseManager;
        this.configurationManager = configurationManager;
        this.player = player;
        _buildingTemplates = new();
        _random = new();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Evaluated on every access, so a replaced configuration object is picked up on the next use
    /// without rebuilding the manager.
    /// </summary>
    private BuildingConfiguration _buildingConfig => configurationManager.Config.Building;

    protected override string CurrentAction { get; set; }

    public int BuildingsPlacedThisSession
    {
        get => buildingsPlacedThisSession;
        // RaiseAndSetIfChanged notifies observers only when the value actually changes.
        private set => this.RaiseAndSetIfChanged(ref buildingsPlacedThisSession, value);
    }

    public int BuildingsPlacedToday
    {
        get => buildingsPlacedToday;
        private set => this.RaiseAndSetIfChanged(ref buildingsPlacedToday, value);
    }

    /// <summary>
    /// Read-only view, so callers can observe changes to the templates but cannot edit the list.
    /// </summary>
    public IObservableList<BuildingTemplate> BuildingTemplates => _buildingTemplates.AsObservableList();

    #endregion

    #region Methods

    /// <summary>
    /// A null template means unassign. The database is written before the towns are touched, so a
    /// failing call leaves the in-memory assignments as they were. The input is materialized once,
    /// so it is not enumerated twice, and an empty input makes no database call.
    /// </summary>
    public async Task AssignBuildingTemplateToTownsAsync(IEnumerable<Town> towns, BuildingTemplate template)
    {
        List<Town> targetTowns = towns.ToList();
        if (targetTowns.Count == 0)
            return;

        List<int> townIds = targetTowns.Select(town => town.ID).ToList();

        if (template != null)
        {
            await databaseManager.AssignTemplateToTownsAsync(townIds, template.ID);
        }
        else
        {
            await databaseManager.UnassignTemplateFromTownsAsync(townIds);
        }

        foreach (Town town in targetTowns)
        {
            town.BuildingTemplate = template;
        }
    }

    public void ClearBotBuildingOrders(Town town)
    {
        town.BuildingQueue.Clear();
    }

    /// <summary>
    /// Creates an in-memory copy of <paramref name="source"/> that keeps the same building
    /// configuration but receives a unique name built from the copy-name format. The copy has an ID of 0 and is not
    /// persisted, so editing it can be cancelled without affecting the original template.
    /// </summary>
    public BuildingTemplate CreateBuildingTemplateDuplicate(BuildingTemplate source)
    {
        // The formatted name is only a wish. GetUniqueTemplateName normalizes it and adds a
        // numeric suffix if another template already uses it.
        string desiredName = string.Format(Resources.BuildingTemplate_CopyNameFormat, source.Name);

        BuildingTemplate duplicate = source.Clone();
        duplicate.ID = 0;
        duplicate.Name = GetUniqueTemplateName(desiredName);

        return duplicate;
    }

    public void DeleteBotBuildingOrder(Town town, BuildingOrder order)
    {
        town.BuildingQueue.BotBuildingOrders.Remove(order);
    }

    public async Task<bool> DeleteBuildingTemplateAsync(BuildingTemplate template)
    {
        // The database is asked first. When it reports nothing deleted, the in-memory list and all
        // town links stay exactly as they were.
        bool wasDeleted = await databaseManager.DeleteBuildingTemplateAsync(template.ID);
        if (!wasDeleted)
        {
            _logger.Warn(
                $"Building template [{template.Name}] could not be deleted because " +
                "it no longer exists.");
            return false;
        }

        _buildingTemplates.Remove(template);

        // Towns are matched by template ID, not by reference, so a town holding a different
        // instance with the same ID is unlinked as well.
        foreach (Town town in player.Towns.Items.Where(
                     town => town.BuildingTemplate?.ID == template.ID))
        {
            town.BuildingTemplate = null;
        }

        _logger.Info($"Deleted building template [{template.Name}].");
        return true;
    }

    public async Task ExportBuildingTemplateAsync(BuildingTemplate template, Stream destination)
    {
        await BuildingTemplateSerializer.WriteAsync(template, destination);
        _logger.Info($"Exported building template [{template.Name}].");
    }

    public async Task<BuildingTemplate> ImportBuildingTemplateAsync(Stream source)
    {
        BuildingTemplate template = await BuildingTemplateSerializer.ReadAsync(source);
        // The name is deduplicated against the loaded templates before saving, so an import never
        // clashes with an existing name, ignoring case. Saving then adds the template to the list.
        template.Name = GetUniqueTemplateName(template.Name);

        BuildingTemplate saved = await SaveBuildingTemplateAsync(template);

        _logger.Success($"Imported building template [{saved.Name}].");
        return saved;
    }

    public async Task InitializeAsync()
    {
        _logger.Info("Initializing Building Manager...");

        List<BuildingTemplate> loaded = await databaseManager.LoadBuildingTemplatesAsync();

        // Edit batches the clear and the refill into a single change notification for observers.
        _buildingTemplates.Edit(innerList =>
        {
            innerList.Clear();
            innerList.AddRange(loaded);
        });

        // Link towns that already have a stored template assignment.
        Dictionary<int, int> assignments = await databaseManager.LoadTownTemplateAssignmentsAsync();
        // Each entry maps a town ID to a template ID. An entry whose town or template cannot be
        // found is skipped without a message.
        foreach (KeyValuePair<int, int> assignment in assignments)
        {
            var town = player.Towns.Lookup(assignment.Key);
            BuildingTemplate template = FindTemplate(assignment.Value);

            if (town.HasValue && template != null)
            {
                town.Value.BuildingTemplate = template;
            }
        }

        _logger.Info($"Building Manager initialized with {_buildingTemplates.Count} templates.");
    }

    public async Task RefreshDataAsync()
    {
        // Passes true, whereas each iteration starts its update with false.
        await gameDataManager.UpdateBuildingDataAsync(true);
    }

    public async Task<int> RemoveBuildingTemplateFromTownsAsync(IEnumerable<Town> towns)
    {
        // Only towns that actually have a template count, and duplicates are removed by ID. For
        // example, the input [A, A, B], where only A has a template, unassigns one town, logs A's
        // name and returns 1.
        List<Town> assignedTowns = towns.Where(town => town.BuildingTemplate != null)
            .DistinctBy(town => town.ID)
            .ToList();

        if (assignedTowns.Count == 0)
            return 0;

        await databaseManager.UnassignTemplateFromTownsAsync(
            assignedTowns.Select(town => town.ID).ToList());

        foreach (Town town in assignedTowns)
        {
            town.BuildingTemplate = null;
        }

        if (assignedTowns.Count == 1)
        {
            _logger.Info($"Removed the building template from [{assignedTowns[0].Name}].");
        }
        else
        {
            _logger.Info($"Removed the building template from {assignedTowns.Count} towns.");
        }

        return assignedTowns.Count;
    }

    public async Task<BuildingTemplate> SaveBuildingTemplateAsync(BuildingTemplate template)
    {
        // The name is normalized before it is persisted, so the stored name and the in-memory name
        // agree.
        template.Name = BuildingTemplate.NormalizeName(template.Name);

        BuildingTemplate savedTemplate = await databaseManager.SaveBuildingTemplateAsync(template);

        // An ID that is not in the list yet means a new template, so it is appended.
        BuildingTemplate existing = FindTemplate(savedTemplate.ID);
        if (existing == null)
        {
            _buildingTemplates.Add(savedTemplate);
            _logger.Info($"Created building template [{savedTemplate.Name}].");
            return savedTemplate;
        }

        // For a known ID, the existing instance is updated in place and returned. Towns that point
        // at it therefore see the changes, and only one object exists per ID. The copy is skipped
        // when the database returned the same object.
        if (!ReferenceEquals(existing, savedTemplate))
        {
            existing.CopyFrom(savedTemplate);
        }

        _logger.Info($"Saved building template [{existing.Name}].");
        return existing;
    }

    protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
    {
        _logger.Debug("Starting building iteration...");
        ReportActivity("Initializing", Resources.Building_Status_Updating, 0);

        // Refreshes building data before any town is checked, so the precondition checks work on
        // current values.
        await gameDataManager.UpdateBuildingDataAsync(false);

        int processedTowns = 0;
        int totalTowns = player.Towns.Count;

        int buildingsPlacedThisIteration = 0;

        if (totalTowns == 0)
        {
            ReportActivity("Idle", Resources.Building_Status_NoTowns, 0);
            return IterationResult.Wait(TimeSpan.FromMinutes(5), "No towns found.");
        }

        foreach (Town town in player.Towns.Items)
        {
            if (ct.IsCancellationRequested)
                break;

            _logger.Debug($"Processing building for town [{town.Name}]...");
            // Progress is computed before the town is processed. With four towns the reports are
            // 0, 25, 50 and 75 percent.
            ReportActivity(
                "Processing",
                string.Format(Resources.Building_Status_ProcessingTown_Format, town.Name),
                (int)((double)processedTowns / totalTowns * 100));

            int placed = await ProcessTownBuildingsAsync(town, ct);
            buildingsPlacedThisIteration += placed;
            processedTowns++;
        }

        // If anything happened, we should refresh the entire game data just once at the end.
        if (buildingsPlacedThisIteration > 0)
        {
            // A single refresh after the loop replaces the locally estimated queues and resources
            // with the server's data, but only when something was queued.
            await RefreshDataAsync();
        }

        // Checked after the refresh, so orders placed before cancellation are still synchronized
        // before the loop stops.
        if (ct.IsCancellationRequested)
            return IterationResult.Stop();

        // A random number of seconds taken from the configured range. The same value drives both
        // the logged next-run time and the returned wait.
        int waitSeconds = _buildingConfig.IterationWaitDuration.GetRandom(_random);
        DateTime next = DateTime.Now.AddSeconds(waitSeconds);

        if (buildingsPlacedThisIteration > 0)
        {
            _logger.Success(
                $"Building cycle finished: {buildingsPlacedThisIteration} orders queued across {processedTowns} towns.");
        }

        _logger.Info($"Building iteration finished. Next run at: {next:HH:mm:ss}");

        string iterationSummary = buildingsPlacedThisIteration > 0
            ? string.Format(
                Resources.Building_Summary_Enqueued,
                buildingsPlacedThisIteration)
            : Resources.Building_Summary_None;
        return IterationResult.Wait(TimeSpan.FromSeconds(waitSeconds), iterationSummary);
    }

    private BuildingTemplate FindTemplate(int templateId)
    {
        return _buildingTemplates.Items.FirstOrDefault(template => template.ID == templateId);
    }

    /// <summary>
    /// Names are compared ignoring case, so an existing "farm" blocks "Farm". Suffixes start at 2,
    /// so with "Farm" and "Farm (2)" taken the result is "Farm (3)". The loop has no bound, but the
    /// set of names is finite, so a free suffix is always reached.
    /// </summary>
    private string GetUniqueTemplateName(string desiredName)
    {
        string baseName = BuildingTemplate.NormalizeName(desiredName);

        var existingNames = new HashSet<string>(
            _buildingTemplates.Items.Select(template => template.Name),
            StringComparer.OrdinalIgnoreCase);

        if (!existingNames.Contains(baseName))
        {
            return baseName;
        }

        for (int suffixNumber = 2; ; suffixNumber++)
        {
            string suffix = $" ({suffixNumber})";
            int maximumBaseLength = BuildingTemplate.MAX_NAME_LENGTH - suffix.Length;

            // The base is cut so that base plus suffix fits MAX_NAME_LENGTH. TrimEnd drops a space
            // the cut may leave before the suffix, so the result can be shorter than the limit.
            string truncatedBase = baseName.Length > maximumBaseLength
                ? baseName[..maximumBaseLength].TrimEnd()
                : baseName;

            string candidateName = truncatedBase + suffix;

            if (!existingNames.Contains(candidateName))
            {
                return candidateName;
            }
        }
    }

    /// <summary>
    /// Increments both session and daily counters for buildings placed.
    /// </summary>
    private void IncrementBuildingsPlaced()
    {
        BuildingsPlacedThisSession++;
        BuildingsPlacedToday++;
    }

    private async Task<int> ProcessTownBuildingsAsync(Town town, CancellationToken ct)
    {
        int buildingsPlaced = 0;

        // Read once per town. A change to the adviser during the loop only takes effect on the
        // next iteration.
        int maxQueueSize = GetMaxBuildingQueueSize();

        // The loop ends only because every successful attempt appends to InGameBuildingOrders in
        // TryToProcessOrderAsync. Without that append, the count would never grow.
        while (town.BuildingQueue.InGameBuildingOrders.Count < maxQueueSize)
        {
            if (ct.IsCancellationRequested)
                break;

            bool processedAnAction = false;

            // Manual bot orders always take precedence. The template is consulted only when there
            // are none and templates are enabled in the configuration.
            if (town.BuildingQueue.BotBuildingOrders.Count > 0)
            {
                BuildingProcessResult result = await ProcessNextBotOrderAsync(town, ct);
                // The first failure ends this town's turn, because retrying against the same state
                // would fail the same way.
                if (!result.WasExecuted)
                    break;

                buildingsPlaced++;
                processedAnAction = true;
            }
            else if (town.BuildingTemplate != null && _buildingConfig.UseBuildingTemplates)
            {
                if (!await ProcessTemplateAsync(town, ct))
                    break;

                buildingsPlaced++;
                processedAnAction = true;
            }
            else
            {
                break;
            }

            if (!processedAnAction)
                break;
        }

        return buildingsPlaced;
    }

    private async Task<BuildingProcessResult> ProcessNextBotOrderAsync(Town town, CancellationToken ct)
    {
        // Only the head of the queue is tried. A failing order stays first and holds back every
        // order behind it. An order is removed only once it has executed.
        BuildingOrder order = town.BuildingQueue.BotBuildingOrders.Items.FirstOrDefault();
        if (order == null)
            return BuildingProcessResult.Blocked("No bot orders");

        BuildingProcessResult processResult = await TryToProcessOrderAsync(town, order, ct);
        if (processResult.WasExecuted)
        {
            IncrementBuildingsPlaced();
            town.BuildingQueue.BotBuildingOrders.Remove(order);
        }

        return processResult;
    }

    private async Task<bool> ProcessTemplateAsync(Town town, CancellationToken ct)
    {
        BuildingTemplate template = town.BuildingTemplate;
        if (template == null)
        {
            return false;
        }

        var templateLevels = template.BuildingLevels;
        var buildings = town.Buildings;
        // A snapshot taken before planning, so the candidates reflect the queue as it was when
        // this call began.
        var inGameOrders = town.BuildingQueue.InGameBuildingOrders.Items.ToList();

        // Build-up: work through the build-up candidates of the template in order,
        // moving on past buildings that cannot be processed right now.
        var buildUpCandidates = BuildingTemplatePlanner.GetBuildUpCandidates(
            templateLevels, buildings, inGameOrders);

        foreach (var buildingType in buildUpCandidates)
        {
            if (ct.IsCancellationRequested)
                return false;

            var order = new BuildingOrder
            {
                Building = buildingType,
                UpgradeType = UpgradeType.Upgrade
            };

            BuildingProcessResult processResult = await TryToProcessOrderAsync(town, order, ct);

            // Returns after exactly one queued order. The caller's loop then calls again, and the
            // candidates are recomputed with the new order included.
            if (processResult.WasExecuted)
            {
                IncrementBuildingsPlaced();
                return true;
            }

            // Only Blocked results stop the strict strategy. A server rejection has CanBeProcessed
            // set to true, so it moves on to the next candidate even under StrictDominoPriority.
            if (!processResult.CanBeProcessed
                && _buildingConfig.Strategy == BuildingStrategy.StrictDominoPriority)
            {
                _logger.Debug(
                    $"Strict strategy: Building [{buildingType}] in [{town.Name}] blocked: {processResult.FailureReason}. " +
                    $"Stopping template processing for this town.");
                return false;
            }
        }

        // Tear-down phase: no build-up order was queued, so any building still above
        // its target level can be torn down until it reaches it.
        if (!_buildingConfig.TearDownAboveTemplate)
            return false;

        return await ProcessTemplateTearDownAsync(town, templateLevels, buildings, inGameOrders, ct);
    }

    private async Task<bool> ProcessTemplateTearDownAsync(
        Town town,
        IReadOnlyDictionary<BuildingType, int> templateLevels,
        IReadOnlyDictionary<BuildingType, Building> buildings,
        IReadOnlyCollection<BuildingOrder> inGameOrders,
        CancellationToken ct)
    {
        var tearDownCandidates = BuildingTemplatePlanner.GetTearDownCandidates(
            templateLevels, buildings, inGameOrders);

        // Every candidate is tried in order. Any failure, whether blocked or rejected, is only
        // logged before the next one is tried.
        foreach (var buildingType in tearDownCandidates)
        {
            if (ct.IsCancellationRequested)
                return false;

            var order = new BuildingOrder
            {
                Building = buildingType,
                UpgradeType = UpgradeType.Downgrade
            };

            BuildingProcessResult processResult = await TryToProcessOrderAsync(town, order, ct);

            if (processResult.WasExecuted)
            {
                IncrementBuildingsPlaced();
                return true;
            }

            _logger.Debug(
                $"Tear down of [{buildingType}] in [{town.Name}] not possible: {processResult.FailureReason}.");
        }

        return false;
    }

    private async Task<BuildingProcessResult> TryToProcessOrderAsync(
        Town town,
        BuildingOrder order,
        CancellationToken ct)
    {
        if (!town.Buildings.TryGetValue(order.Building, out Building building))
            return BuildingProcessResult.Blocked("Building not found");

        bool isBuildUp = order.UpgradeType == UpgradeType.Upgrade;

        if (isBuildUp)
        {
            // All three checks run before the delay and the request, so a town that cannot afford
            // an upgrade costs no wait and no server call.
            if (!building.CanUpgrade)
                return BuildingProcessResult.Blocked("Requirements not met or max level reached");

            if (!town.Resources.CanAfford(building.ResourcesNeeded))
                return BuildingProcessResult.Blocked("Not enough resources");

            if (town.AvailablePopulation < building.PopulationForNextLevel)
                return BuildingProcessResult.Blocked("Not enough population");
        }
        else
        {
            // The effective level includes orders already queued, so a building whose queued
            // tear-downs bring it to 0 cannot be torn down again.
            if (!building.CanTearDown ||
                BuildingTemplatePlanner.GetEffectiveLevel(building, town.BuildingQueue.InGameBuildingOrders.Items) <= 0)
            {
                return BuildingProcessResult.Blocked("Building cannot be torn down");
            }
        }

        // Random.Next excludes its upper bound, so the wait is a whole number of seconds from 0 to
        // BuildingProcessDelay minus one. Cancellation during the wait throws instead of returning
        // a result.
        await Task.Delay(_random.Next(_buildingConfig.BuildingProcessDelay) * 1000, ct);

        if (await gameDataManager.UpgradeBuildingAsync(town, building, order.UpgradeType))
        {
            // The level is computed before the new order is added to the queue, so adding or
            // subtracting one gives the level this order leads to.
            int currentLevel =
                BuildingTemplatePlanner.GetEffectiveLevel(building, town.BuildingQueue.InGameBuildingOrders.Items);
            int newLevelAfterQueue = isBuildUp
                ? currentLevel + 1
                : currentLevel - 1;

            _logger.Success(isBuildUp
                ? $"Queued upgrade of [{building.Name}] to level {newLevelAfterQueue} in [{town.Name}]."
                : $"Queued tear down of [{building.Name}] to level {newLevelAfterQueue} in [{town.Name}].");

            var lastOrder = town.BuildingQueue.InGameBuildingOrders.Items.LastOrDefault();
            // The new order is chained after the last queued one, or starts now if the queue is
            // empty. For example, if the last order finishes at 10:00 and the build time is 30
            // minutes, this order finishes at 10:30.
            DateTime startTime = lastOrder?.FinishedBy ?? DateTime.Now;

            TimeSpan duration = isBuildUp ? building.BuildingTime : building.TearDownTime;

            order.FinishedBy = startTime.Add(duration);

            // Recording the order locally keeps the queue count accurate until the next refresh.
            // That is what lets the fill loop in ProcessTownBuildingsAsync reach its limit.
            town.BuildingQueue.InGameBuildingOrders.Add(order);

            if (isBuildUp)
            {
                // Only upgrades are charged. Deducting here means the next candidate's CanAfford
                // check sees the reduced stock.
                town.SpendResources(building.ResourcesNeeded);
            }

            return BuildingProcessResult.Executed();
        }

        return BuildingProcessResult.Failed("Server rejected the request");
    }

    /// <summary>
    /// The in-game queue holds 2 orders, or 7 while the Administrator adviser is active.
    /// </summary>
    private int GetMaxBuildingQueueSize()
    {
        const int defaultMaxBuildingOrders = 2;
        const int maxBuildingOrdersWithQueueAdviser = 7;

        if (!player.IsAdviserActive(PlayerAdviser.Administrator))
            return defaultMaxBuildingOrders;

        return maxBuildingOrdersWithQueueAdviser;
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Blocked means a precondition failed (CanBeProcessed is false). Failed means the checks
    /// passed but the server refused (CanBeProcessed is true). Only WasExecuted counts as progress.
    /// </summary>
    private readonly record struct BuildingProcessResult(
        bool WasExecuted,
        bool CanBeProcessed,
        string FailureReason = "")
    {
        public static BuildingProcessResult Blocked(string reason) => new(false, false, reason);
        public static BuildingProcessResult Executed() => new(true, true);
        public static BuildingProcessResult Failed(string reason) => new(false, true, reason);
    }

    #endregion
}
