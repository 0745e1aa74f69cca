/*
 * Drives LoginManager.TryToLogPlayerInAsync with the real GameDataManager and DatabaseManager, on
 * a fresh SQLite file per test instance. The page's Answer decides each step from the calls
 * recorded so far. The test reads two things: the sequence of StatusChanged values and the page
 * calls. It also checks whether the player was filled and connected, or the attempt stopped at the
 * step that refused it.
 */
using GrepoBot.Dal;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Tests.Engine;
using GrepoBot.Tests.GameData;
using Xunit;

namespace GrepoBot.Tests.Login;

/// <summary>
/// LoginManager with the real game data and database managers; only the page's answers are
/// replaced. The page is the login page until a world is entered, then the game page.
/// </summary>
public class LoginManagerTests : IDisposable
{
    /// <summary>
    /// The constructor sets this into LoginManager.GAME_URL_VARIABLE, and the expected page loads
    /// are built from it.
    /// </summary>
    private const string GAME_URL = "game-address";
    /// <summary>
    /// The failure theory flips playing_on to false to get PlayerConquered. game_speed 2 becomes
    /// WorldSpeed and name becomes the world's name.
    /// </summary>
    private const string WORLD = """
        {"id":"en1","name":"Alpha","best":true,"started_at":1700000000,"playing_on":true,
         "game_config":{"conquest_time_hours":{"value":"24 hours"},"game_speed":{"value":2}}}
        """;

    private readonly Logger _logger = TestEnvironment.CreateLogger();
    private readonly AppDbContext _database = TestEnvironment.CreateDbContext(Path.Combine(TestEnvironment.Root, $"login-{Guid.NewGuid():N}.db"));
    private readonly FakePage _page = new() { Reply = _ => GameDataManagerTests.GameReply };
    private readonly Player _player = new();
    private readonly GameStateManager _state = new();
    /// <summary>
    /// Collects each status in the order it was raised.
    /// </summary>
    private readonly List<LoginStatus> _statuses = [];

    /// <summary>
    /// xUnit builds a new instance per test, so the variable is set again before each one.
    /// </summary>
    public LoginManagerTests() => Environment.SetEnvironmentVariable(LoginManager.GAME_URL_VARIABLE, GAME_URL);

    public void Dispose()
    {
        _database.Dispose();
        _logger.Dispose();
    }

    /// <summary>
    /// world null stands for a world the page can't find. deleted keeps the page on the login page
    /// even after the world is entered.
    /// </summary>
    private async Task<LoginAttemptResult> LogInAsync(bool rightPassword = true, string? world = WORLD, bool deleted = false)
    {
        var databaseManager = new DatabaseManager(_logger, _database, _player);
        await databaseManager.InitializeAsync();
        var login = new LoginManager(_logger, _page, new GameDataManager(_logger, _page, null!, _player), databaseManager, _state, _player);
        login.StatusChanged += _statuses.Add;

        // The login counts as sent once any call names the login button.
        bool loginSent() => _page.Calls.Any(call => call.Contains("page_login_always-visible_button_login"));
        // The game is entered only when the latest call loaded the world en1 game page.
        bool inGame() => _page.Calls[^1].EndsWith("/game?world=en1") && !deleted;
        // Login-state scripts are compared to the exact DefaultScript text; the rest are matched
        // by substring.
        _page.Answer = script =>
            script == DefaultScript.IsLoginPageLoaded.GetJavascript() ? (!inGame()).ToString().ToLower()
            : script == DefaultScript.IsUserLoggedIn.GetJavascript() ? (loginSent() && rightPassword).ToString().ToLower()
            : script == DefaultScript.AreCredentialsInvalid.GetJavascript() ? (loginSent() && !rightPassword).ToString().ToLower()
            : script.Contains("Login.worlds.find(w => w.id == 'en1')") ? world
            : script.Contains("Game.csrfToken") ? """{"playerId":1001,"csrfToken":"token","defaultTownId":5001,"worldStart":1700000000}"""
            : script.Contains("t_towns") ? GameDataManagerTests.PLAYER_TOWNS
            : null;

        // World("en", 1) gives the id en1 that the world lookup script must contain.
        return await login.TryToLogPlayerInAsync("tester", "secret", new World("en", 1));
    }

    [Fact]
    public async Task A_login_enters_the_world_fills_the_player_and_connects()
    {
        Assert.Equal(LoginAttemptResult.Success, await LogInAsync());

        Assert.Equal([LoginStatus.OpeningPage, LoginStatus.LoggingIntoGame, LoginStatus.LoggingIntoWorld, LoginStatus.LoadingData], _statuses);
        // Apart from injected scripts, there are exactly two loads (login page, then world) and
        // one wait for the towns.
        Assert.Equal([$"load {GAME_URL}", $"load {GAME_URL}/game?world=en1", "towns"], _page.Calls.Where(call => !call.StartsWith("run ")));
        Assert.Contains(_page.Calls, call => call.Contains("'tester'") && call.Contains("'secret'"));
        Assert.Equal((1001, "token", 5001, "tester", "Alpha", 2), (_player.ID, _player.CsrfToken, _player.DefaultTownID, _player.Username, _player.World.Name, _player.World.WorldSpeed));
        Assert.NotEqual(Guid.Empty, _player.UserID);
        // Two towns, one shared island and two villages, as given by GameReply; the village off
        // that island is left out.
        Assert.Equal((2, 1, 2), (_player.Towns.Count, _player.Islands.Count, _player.Villages.Count));
        Assert.True(_player.IsLoggedIn);
        Assert.Equal(GameState.Connected, _state.CurrentState);
    }

    [Theory]
    [InlineData(LoginAttemptResult.InvalidCredentials)]
    [InlineData(LoginAttemptResult.InvalidWorld)]
    [InlineData(LoginAttemptResult.PlayerConquered)]
    [InlineData(LoginAttemptResult.PlayerDeleted)]
    public async Task A_refused_login_stops_at_its_step_without_connecting(LoginAttemptResult expected)
    {
        LoginAttemptResult result = await LogInAsync(
            rightPassword: expected != LoginAttemptResult.InvalidCredentials,
            world: expected switch
            {
                LoginAttemptResult.InvalidWorld => null,
                LoginAttemptResult.PlayerConquered => WORLD.Replace("\"playing_on\":true", "\"playing_on\":false"),
                _ => WORLD
            },
            deleted: expected == LoginAttemptResult.PlayerDeleted);

        Assert.Equal(expected, result);
        // Wrong credentials stop after OpeningPage and LoggingIntoGame. Every other refusal also
        // reaches LoggingIntoWorld.
        Assert.Equal(expected == LoginAttemptResult.InvalidCredentials ? 2 : 3, _statuses.Count);
        // No game request is sent and no town is loaded before the refusal.
        Assert.Empty(_page.Requests);
        Assert.Equal(0, _player.Towns.Count);
        Assert.Equal(GameState.NotConnected, _state.CurrentState);
    }
}
