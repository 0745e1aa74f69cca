/*
 * Runs a recurring culture routine: each iteration builds a CulturePlan from fresh game data and
 * the Culture configuration, starts the planned celebrations, and returns how long to wait before
 * the next check. Slots are grouped by celebration type. Each group is started with one bulk
 * request when the culture overview shows exactly the planned towns as able to start it, and
 * otherwise town by town with random pauses. After starting, the plan is loaded again so the
 * running count and the next finish time include the new celebrations. LastPlan,
 * StartedCelebrations and UsesCultureOverview notify observers through ReactiveUI. Errors other
 * than cancellation are logged and followed by a five-minute wait.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Utils;
using GrepoBot.Lang;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;
using System.Reactive.Disposables;

namespace GrepoBot.Engine.Managers
{
    public class CultureManager : ManagerBase, ICultureManager
    {
        private static readonly Random _random = new();

        /// <summary>
        /// Used as the wait after a failed iteration and in its status message, which reports the
        /// value in minutes.
        /// </summary>
        private static readonly TimeSpan _errorWait = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The next check is normally 15 to 25 minutes away; GetRandom's result is passed to
        /// AddSeconds.
        /// </summary>
        private static readonly TimeSpanRange _recheckInterval = new(TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(25));
        /// <summary>
        /// Adds 30 to 120 seconds after a celebration finishes, so the next check comes just after
        /// that town becomes free again.
        /// </summary>
        private static readonly TimeSpanRange _afterFinishDelay = new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(120));
        /// <summary>
        /// Lower bound on any computed wait, so a finish time that is already past does not cause
        /// an immediate re-run.
        /// </summary>
        private static readonly TimeSpan _minimalWait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Bounds of the pause between town-by-town start requests; the +1 at the call makes 3000
        /// ms itself possible.
        /// </summary>
        private const int START_DELAY_MIN_MS = 1000;
        private const int START_DELAY_MAX_MS = 3000;

        private IGameDataManager _gameData;
        private IConfigurationManager _configManager;
        private IVillageUpgradeManager _villageUpgrade;
        private Player _player;

        private CulturePlan _lastPlan;
        private int _startedCelebrations;
        private bool _usesCultureOverview;

        public CultureManager(
            ILogger logger,
            IGameDataManager gameData,
            IConfigurationManager configManager,
            IVillageUpgradeManager villageUpgrade,
            Player player)
            : base(logger)
        {
            _gameData = gameData;
            _configManager = configManager;
            _villageUpgrade = villageUpgrade;
            _player = player;
        }

        protected override string CurrentAction { get; set; }

        public CulturePlan LastPlan
        {
            get => _lastPlan;
            private set => this.RaiseAndSetIfChanged(ref _lastPlan, value);
        }
        public int StartedCelebrations
        {
            get => _startedCelebrations;
            private set => this.RaiseAndSetIfChanged(ref _startedCelebrations, value);
        }
        public bool UsesCultureOverview
        {
            get => _usesCultureOverview;
            private set => this.RaiseAndSetIfChanged(ref _usesCultureOverview, value);
        }

        /// <summary>
        /// Builds and publishes a new LastPlan without starting anything.
        /// </summary>
        public async Task<CulturePlan> RefreshAsync()
        {
            _logger.Info("Refreshing culture data...");
            return await LoadPlanAsync();
        }

        /// <summary>
        /// Cancellation is rethrown so the caller sees it as a stop rather than as an error that
        /// triggers the five-minute wait.
        /// </summary>
        protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
        {
            try
            {
                ReportActivity("Checking", Resources.Culture_Status_Checking);
                CulturePlan plan = await LoadPlanAsync();

                int started = 0;
                if (plan.PlannedSlots.Count > 0)
                {
                    started = await StartCelebrationsAsync(plan, ct);
                    // Reloading after the starts makes RunningCount and NextFinishedAt include the
                    // new celebrations before the wait is chosen.
                    plan = await LoadPlanAsync();
                }

                return CalculateNextIteration(plan, started);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("Error during the culture iteration.", exception: ex);
                ReportError("Iteration", string.Format(Resources.Culture_Status_Error, _errorWait.TotalMinutes));
                return IterationResult.Wait(_errorWait, Resources.Culture_Summary_Error);
            }
        }

        private async Task<CulturePlan> LoadPlanAsync()
        {
            CultureConfiguration config = _configManager.Config.Culture;

            // Town resources and buildings are refreshed only for party, theater or games, so a
            // triumph-only setup skips these calls. Heroes are refreshed only when an Orpheus
            // focus is set.
            bool needsTown = config.PartyEnabled || config.TheaterEnabled || config.GamesEnabled;
            bool needsHero = config.OrpheusFocus is not OrpheusFocus.None;

            if (needsTown)
            {
                await _gameData.UpdateAllTownsResourcesAsync();
                await _gameData.UpdateBuildingsAsync();
            }

            if (needsHero)
            {
                await _gameData.UpdateHeroesAsync();
            }

            CultureOverview overview = await LoadCultureOverviewAsync();
            int? battlePoints = await LoadBattlePointsAsync(config);
            // Gold is fetched only when games are enabled; otherwise the planner receives null.
            int? gold = config.GamesEnabled ? await _gameData.GetGoldAsync() : null;

            CulturePlan plan = CulturePlanner.CreatePlan(
                _player.Towns.Items,
                overview,
                config,
                battlePoints,
                gold);

            LastPlan = plan;

            _logger.Debug(
                $"Culture plan: {plan.RunningCount} running, {plan.PlannedSlots.Count} to start " +
                $"(battle points: {battlePoints?.ToString() ?? "-"}, gold: {gold?.ToString() ?? "-"}).");

            return plan;
        }

        private async Task<CultureOverview> LoadCultureOverviewAsync()
        {
            // This is re-evaluated on every load. It also controls whether bulk starts are
            // possible in CanStartInAllTowns.
            UsesCultureOverview = _player.IsAdviserActive(PlayerAdviser.Administrator);

            if (UsesCultureOverview)
            {
                try
                {
                    return await _gameData.GetCultureOverviewAsync();
                }
                catch (Exception ex)
                {
                    // The flag is cleared on failure, which also rules out bulk starts for this
                    // plan.
                    _logger.Warn("Failed to load the culture overview, loading the culture state town by town instead.", exception: ex);
                    UsesCultureOverview = false;
                }
            }

            return await _gameData.GetCultureStateAsync();
        }

        private async Task<int?> LoadBattlePointsAsync(CultureConfiguration config)
        {
            // Battle points are always requested but returned only when triumphs are enabled and
            // village upgrades are not running. Null tells the planner to plan no triumph.
            int? battlePoints = await _gameData.GetAvailableBattlePointsAsync();

            if (!config.TriumphEnabled)
                return null;

            if (_villageUpgrade.IsRunning)
            {
                _logger.Debug("Village upgrades are running, victory processions are paused to keep the battle points for them.");
                return null;
            }

            return battlePoints;
        }

        private async Task<int> StartCelebrationsAsync(CulturePlan plan, CancellationToken ct)
        {
            IReadOnlyList<CelebrationSlot> planned = plan.PlannedSlots;
            int startedTotal = 0;

            foreach (var byType in planned.GroupBy(s => s.Type))
            {
                ct.ThrowIfCancellationRequested();

                var slots = byType.ToList();

                if (CanStartInAllTowns(plan, byType.Key, slots))
                {
                    startedTotal += await StartInAllTownsAsync(byType.Key, slots.Count);
                }
                else
                {
                    // startedTotal and the planned count are passed on so progress covers all
                    // groups. For example, with 5 planned slots, 2 of them parties started in bulk
                    // and then 3 theater slots, the first theater status reads 3 of 5 at 40 %.
                    startedTotal += await StartTownByTownAsync(slots, startedTotal, planned.Count, ct);
                }
            }

            if (startedTotal > 0)
            {
                _logger.Success($"Started {startedTotal} celebrations.");
            }

            return startedTotal;
        }

        private bool CanStartInAllTowns(CulturePlan plan, CelebrationType type, IReadOnlyCollection<CelebrationSlot> slots)
        {
            // A bulk start needs the overview, at least two slots and a startable-town list.
            if (!UsesCultureOverview || slots.Count < 2 || plan.Overview.StartableCelebrations is null)
                return false;

            HashSet<int> startableTowns = plan.Overview.StartableCelebrations
                .Where(town => town.Value.Contains(type))
                .Select(town => town.Key)
                .ToHashSet();

            // Requires an exact match. If towns {1,2} are planned but {1,2,3} can start, the
            // result is false, so a bulk start never reaches a town the plan left out.
            return startableTowns.SetEquals(slots.Select(s => s.Town.ID));
        }

        private async Task<int> StartInAllTownsAsync(CelebrationType type, int plannedCount)
        {
            ReportActivity("Starting", string.Format(Resources.Culture_Status_StartingAll, plannedCount));

            CelebrationStartResult result = await _gameData.StartAllCelebrationsAsync(type);
            if (!result.Success)
            {
                _logger.Warn($"Failed to start [{GetName(type)}] in all towns: {result.Error}");
                return 0;
            }

            // When a successful result lists no town IDs, the planned count is taken as the number
            // started.
            int started = result.StartedTownIds.Count > 0 ? result.StartedTownIds.Count : plannedCount;
            _logger.Info($"Started [{GetName(type)}] in {started} towns at once.");

            // The counter accumulates across iterations; nothing shown resets it.
            StartedCelebrations += started;
            return started;
        }

        private async Task<int> StartTownByTownAsync(IReadOnlyList<CelebrationSlot> slots, int alreadyStarted, int totalCount, CancellationToken ct)
        {
            int started = 0;

            foreach (CelebrationSlot slot in slots)
            {
                ct.ThrowIfCancellationRequested();

                int doneSoFar = alreadyStarted + started;
                // Progress is the completed share truncated to an integer; 2 done of 3 gives 66.
                ReportActivity("Starting", string.Format(Resources.Culture_Status_Starting, doneSoFar + 1, totalCount), progress: (int)(doneSoFar / (double)totalCount * 100));

                CelebrationStartResult result = await _gameData.StartCelebrationAsync(slot.Town, slot.Type);

                if (result.Success)
                {
                    _logger.Info($"Started [{GetName(slot.Type)}] in [{slot.Town.Name}].");
                    started++;
                    StartedCelebrations++;
                }
                else
                {
                    _logger.Warn($"Failed to start [{GetName(slot.Type)}] in [{slot.Town.Name}]: {result.Error}");
                }

                // The pause follows every attempt, including failures and the last slot, and a
                // cancellation ends it early.
                await Task.Delay(_random.Next(START_DELAY_MIN_MS, START_DELAY_MAX_MS + 1), ct);
            }

            return started;
        }

        private IterationResult CalculateNextIteration(CulturePlan plan, int started)
        {
            // Example: the random recheck is 20 minutes away, and a celebration ends in 5 minutes
            // with a drawn delay of 60 seconds. The earlier time wins, so the next check is in 6
            // minutes.
            var recheckAt = DateTime.Now.AddSeconds(_recheckInterval.GetRandom(_random));

            if (plan.NextFinishedAt is DateTime finishedAt)
            {
                var afterFinish = finishedAt.AddSeconds(_afterFinishDelay.GetRandom(_random));
                if (afterFinish < recheckAt)
                    recheckAt = afterFinish;
            }

            string summary = string.Format(Resources.Culture_Summary_Format, started, plan.RunningCount, recheckAt.ToShortTimeString());
            _logger.Info($"{plan.RunningCount} celebrations running. Next culture check at {recheckAt:T}.");

            TimeSpan wait = recheckAt - DateTime.Now;
            // A recheck time already in the past gives a negative wait, which the 30-second floor
            // replaces.
            return IterationResult.Wait(wait > _minimalWait ? wait : _minimalWait, summary);
        }

        /// <summary>
        /// English names used only in log messages; unknown enum values fall back to ToString.
        /// </summary>
        private static string GetName(CelebrationType type) => type switch
        {
            CelebrationType.Party => "City festival",
            CelebrationType.Games => "Olympic games",
            CelebrationType.Triumph => "Victory procession",
            CelebrationType.Theater => "Theater plays",
            _ => type.ToString()
        };
    }
}
