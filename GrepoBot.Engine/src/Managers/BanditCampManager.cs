using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using ReactiveUI;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Fights the bandit camp one stage per iteration from a town whose units can win it, handles the
/// stage's reward and records the stages cleared per day. Stops once the camp is cleared; an
/// attack the game refuses stops it with the error. The counters raise PropertyChanged.
/// </summary>
public class BanditCampManager(
    ILogger logger,
    IGameDataManager gameData,
    IConfigurationManager configManager,
    IDatabaseManager database)
    : ManagerBase(logger), IBanditCampManager
{
    private static readonly Random _random = new();

    // How long to wait when no town has the units to win the stage.
    private static readonly TimeSpan _notEnoughUnitsWait = TimeSpan.FromMinutes(30);

    private readonly IGameDataManager _gameData = gameData;
    private readonly IConfigurationManager _configManager = configManager;
    private readonly IDatabaseManager _database = database;

    /// <summary>
    /// The player's available battle points.
    /// </summary>
    public int CurrentBattlePoints { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// The next stage to beat.
    /// </summary>
    public int CurrentStage { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// Stages this user cleared today, from the history.
    /// </summary>
    public int SuccessfulStagesToday { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public int TotalBattlePointsToday { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public int TotalStagesCleared { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    public async Task InitializeAsync() => SuccessfulStagesToday = await _database.GetBanditCampStagesClearedForTodayAsync();

    /// <summary>
    /// Reads the camp and the battle points from the game and today's stages from the history.
    /// </summary>
    public async Task RefreshDataAsync()
    {
        await LoadStateAsync();
        CurrentBattlePoints = await _gameData.GetAvailableBattlePointsAsync() ?? 0;
        await InitializeAsync();
    }

    protected override async Task<IterationResult> ExecuteIterationAsync(CancellationToken ct)
    {
        BanditCampConfiguration config = _configManager.Config.BanditCamp;

        ReportActivity("Checking", "Reading the bandit camp...");
        BanditCampState state = await LoadStateAsync();
        if (state.Completed)
        {
            ReportSuccess("Checking", "The bandit camp is cleared.", showToast: true);
            return IterationResult.Stop("The bandit camp is cleared.");
        }

        await _gameData.UpdateUnitsAsync();
        if (ChooseAttack(state, config.AttackStrategy) is not (Town town, var units))
        {
            string message = $"No town has the units to win stage {state.Stage}.";
            ReportWarning("Attacking", message);
            return IterationResult.Wait(_notEnoughUnitsWait, message);
        }

        // A reward left from an earlier run blocks the attack.
        if (state.HasPendingReward)
        {
            await _gameData.ClaimBanditCampRewardAsync(town, config.RewardHandling);
        }

        ReportActivity("Attacking", $"Attacking stage {state.Stage} from {town.Name}...");
        BanditCampAttackResult result = await _gameData.AttackBanditCampAsync(town, units);
        if (!result.Success)
        {
            throw new InvalidOperationException($"The game refused the attack on stage {state.Stage}: {result.Error}");
        }

        CurrentStage = result.Stage;
        TotalStagesCleared = result.Stage - 1;
        if (result.AvailableBattlePoints is int battlePoints)
        {
            CurrentBattlePoints = battlePoints;
        }

        string summary;
        if (result.Won)
        {
            await _database.AddBanditCampStagesClearedForTodayAsync(1);
            SuccessfulStagesToday = await _database.GetBanditCampStagesClearedForTodayAsync();
            TotalBattlePointsToday += result.BattlePointsGained;
            await _gameData.ClaimBanditCampRewardAsync(town, config.RewardHandling);
            summary = $"Stage {state.Stage} cleared from {town.Name} (+{result.BattlePointsGained} battle points).";
            _logger.Success(summary);
        }
        else
        {
            summary = $"Stage {state.Stage} was lost from {town.Name}.";
            ReportWarning("Attacking", summary);
        }

        return IterationResult.Wait(TimeSpan.FromSeconds(config.RandomDelay.GetRandom(_random)), summary);
    }

    private async Task<BanditCampState> LoadStateAsync()
    {
        BanditCampState state = await _gameData.GetBanditCampAsync();
        CurrentStage = state.Stage;
        TotalStagesCleared = state.Stage - 1;
        TotalBattlePointsToday = state.BattlePointsToday;
        return state;
    }

    /// <summary>
    /// FewestUnits: the single unit type that wins with the fewest units, from a town that has
    /// them. AllUnits: every land unit of the first town (by name) whose units together are sure to
    /// win, each unit counting as 1 / the number of its type that alone wins.
    /// </summary>
    private (Town Town, Dictionary<UnitType, int> Units)? ChooseAttack(BanditCampState state, BanditCampAttackStrategy strategy)
    {
        (Town Town, Dictionary<UnitType, int> Units)? best = null;
        foreach (Town town in _gameData.Player.Towns.Items.OrderBy(town => town.Name, StringComparer.CurrentCulture))
        {
            var land = town.Units.Where(unit => unit.Value > 0 && state.UnitsNeeded.ContainsKey(unit.Key)).ToDictionary();
            if (strategy == BanditCampAttackStrategy.AllUnits)
            {
                if (land.Sum(unit => (double)unit.Value / state.UnitsNeeded[unit.Key]) >= 1)
                    return (town, land);

                continue;
            }

            foreach (var (unit, needed) in state.UnitsNeeded)
            {
                if (land.GetValueOrDefault(unit) >= needed && (best is null || needed < best.Value.Units.Values.Single()))
                    best = (town, new Dictionary<UnitType, int> { [unit] = needed });
            }
        }

        return best;
    }
}
