using GrepoBot.Dal;
using DynamicData;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using GrepoBot.Tests.Engine;
using Xunit;

namespace GrepoBot.Tests.BanditCamp;

[Collection("AppData")]
public class BanditCampManagerTests : IDisposable
{
    private readonly string _file = Path.Combine(Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "bandit-" + Guid.NewGuid().ToString("N"))).FullName, "storage.grepobot");
    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly FakeGameData _game = new();
    private readonly ConfigurationManager _configuration;
    private readonly List<AppDbContext> _contexts = [];
    private readonly List<BotNotification> _notifications = [];

    public BanditCampManagerTests()
    {
        AutomationLock.Instance.Unlock();
        // The configuration file is shared by the test run, so every setting these tests read is set.
        _configuration = new ConfigurationManager(_logger);
        _configuration.Config.BanditCamp.AttackStrategy = BanditCampAttackStrategy.FewestUnits;
        _configuration.Config.BanditCamp.RewardHandling = BanditCampRewardHandling.Collect;
        _configuration.Config.BanditCamp.RandomDelay = new TimeSpanRange(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(180));
        var athens = new Town { ID = 1, Name = "Athens" };
        athens.Units[UnitType.Sword] = 30;
        athens.Units[UnitType.Slinger] = 4;
        var sparta = new Town { ID = 2, Name = "Sparta" };
        sparta.Units[UnitType.Slinger] = 10;
        _game.Player.Towns.AddOrUpdate([athens, sparta]);
    }

    public void Dispose()
    {
        _contexts.ForEach(context => context.Dispose());
        _logger.Dispose();
    }

    private async Task<BanditCampManager> CreateAsync(string username)
    {
        var context = TestEnvironment.CreateDbContext(_file);
        _contexts.Add(context);
        var player = new Player();
        player.SetPlayerCredentials(username, "secret", new World("en", 1));
        var database = new DatabaseManager(_logger, context, player);
        await database.InitializeAsync();
        await database.GetCurrentUser();
        var manager = new BanditCampManager(_logger, _game, _configuration, database);
        manager.Notifications.Subscribe(_notifications.Add);
        return manager;
    }

    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));

    [Fact]
    public async Task Stages_are_fought_one_by_one_until_the_camp_is_cleared_and_counted_per_user_and_day()
    {
        _configuration.Config.BanditCamp.RandomDelay = new TimeSpanRange(TimeSpan.Zero, TimeSpan.Zero);
        _game.LastBanditStage = 3;
        BanditCampManager anna = await CreateAsync("anna");
        var changed = new List<string?>();
        anna.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        anna.Start();
        WaitFor(() => !anna.IsRunning);

        Assert.Equal(["attack 1 from 2 with 5 Slinger", "Collect in 2", "attack 2 from 2 with 5 Slinger", "Collect in 2", "attack 3 from 2 with 5 Slinger", "Collect in 2"], _game.BanditCampCalls);
        Assert.Equal((4, 3, 3, 60, 1030), (anna.CurrentStage, anna.TotalStagesCleared, anna.SuccessfulStagesToday, anna.TotalBattlePointsToday, anna.CurrentBattlePoints));
        Assert.Superset(new HashSet<string?> { nameof(anna.CurrentStage), nameof(anna.SuccessfulStagesToday), nameof(anna.TotalBattlePointsToday), nameof(anna.CurrentBattlePoints) }, changed.ToHashSet());
        Assert.Equal((BotNotificationType.Success, "The bandit camp is cleared."), (_notifications[^2].Type, _notifications[^2].Message));
        Assert.Equal((BotNotificationType.State, false), (_notifications[^1].Type, _notifications[^1].IsRunning));

        BanditCampManager annaAgain = await CreateAsync("anna");
        BanditCampManager bert = await CreateAsync("bert");
        await annaAgain.InitializeAsync();
        await bert.InitializeAsync();
        Assert.Equal((3, 0), (annaAgain.SuccessfulStagesToday, bert.SuccessfulStagesToday));
    }

    [Theory]
    [InlineData(BanditCampAttackStrategy.FewestUnits, BanditCampRewardHandling.Store, "attack 1 from 2 with 5 Slinger", "Store in 2")]
    [InlineData(BanditCampAttackStrategy.AllUnits, BanditCampRewardHandling.Collect, "attack 1 from 1 with 30 Sword 4 Slinger", "Collect in 1")]
    public async Task The_strategy_picks_the_attacking_units_and_a_pending_reward_is_handled_before_the_attack(
        BanditCampAttackStrategy strategy, BanditCampRewardHandling handling, string attack, string claim)
    {
        _configuration.Config.BanditCamp.AttackStrategy = strategy;
        _configuration.Config.BanditCamp.RewardHandling = handling;
        _game.BanditCamp = _game.BanditCamp with { HasPendingReward = true };
        BanditCampManager manager = await CreateAsync("anna");

        manager.Start();
        WaitFor(() => manager.NextIterationAt is not null);
        manager.Stop();

        Assert.Equal([claim, attack, claim], _game.BanditCampCalls);
    }

    [Fact]
    public async Task Without_the_units_to_win_the_manager_warns_and_waits_without_attacking()
    {
        _game.BanditCamp = _game.BanditCamp with { UnitsNeeded = new Dictionary<UnitType, int> { [UnitType.Sword] = 40, [UnitType.Slinger] = 11 } };
        BanditCampManager manager = await CreateAsync("anna");

        manager.Start();
        WaitFor(() => manager.NextIterationAt is not null);

        Assert.Empty(_game.BanditCampCalls);
        Assert.InRange(manager.NextIterationAt!.Value, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(30));
        Assert.Single(_notifications, n => n.Type == BotNotificationType.Warning);
        manager.Stop();
    }

    [Fact]
    public async Task An_attack_the_game_refuses_stops_the_manager_with_the_error()
    {
        _game.BanditCampRefusal = "Not enough units in this town";
        BanditCampManager manager = await CreateAsync("anna");

        manager.Start();
        WaitFor(() => !manager.IsRunning);

        BotNotification error = Assert.Single(_notifications, n => n.Type == BotNotificationType.Error);
        Assert.Contains("Not enough units in this town", error.Message);
        Assert.Equal(0, manager.SuccessfulStagesToday);
        Assert.Equal((BotNotificationType.State, false), (_notifications[^1].Type, _notifications[^1].IsRunning));
    }
}
