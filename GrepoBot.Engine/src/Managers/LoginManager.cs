/*
 * Logs the player into one world by driving the browser through the game page and polling page
 * scripts for each outcome. TryToLogPlayerInAsync first marks the state NotConnected, then opens
 * the login page and submits the credentials. It reads the world's entry from the login screen and
 * loads the world. Next it parses the initial data into the shared Player and World, and refreshes
 * the towns and villages before setting Connected. Each refused step returns its own
 * LoginAttemptResult with the state left NotConnected, and StatusChanged reports every stage.
 */
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Parsers;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// Logs the player in through the game page: the login form, the world list, then the world
/// itself, whose data fills the player.
/// </summary>
public class LoginManager(
    ILogger logger,
    IBrowserManager browserManager,
    IGameDataManager gameDataManager,
    IDatabaseManager databaseManager,
    IGameStateManager gameStateManager,
    Player player) : ILoginManager
{
    /// <summary>
    /// The environment variable that holds the game's web address.
    /// </summary>
    public const string GAME_URL_VARIABLE = "GREPOBOT_GAME_URL";

    /// <summary>
    /// How long WaitUntilAsync keeps polling a condition before throwing, and the pause between two
    /// polls.
    /// </summary>
    private static readonly TimeSpan _pageTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(250);

    private readonly ILogger _logger = logger;
    private readonly IBrowserManager _browserManager = browserManager;
    private readonly IGameDataManager _gameDataManager = gameDataManager;
    private readonly IDatabaseManager _databaseManager = databaseManager;
    private readonly IGameStateManager _gameStateManager = gameStateManager;
    private readonly Player _player = player;

    public event Action<LoginStatus>? StatusChanged;

    /// <summary>
    /// The game's web address, without a trailing slash. Throws when the setting is missing.
    /// </summary>
    public static string GameUrl =>
        Environment.GetEnvironmentVariable(GAME_URL_VARIABLE)?.TrimEnd('/') is { Length: > 0 } url
            ? url
            : throw new InvalidOperationException($"Set the environment variable {GAME_URL_VARIABLE} to the game's web address.");

    /// <summary>
    /// A page that does not answer within 30 seconds throws a TimeoutException.
    /// </summary>
    public async Task<LoginAttemptResult> TryToLogPlayerInAsync(string username, string password, World world)
    {
        // Resetting first means a refused or thrown attempt leaves the bot marked disconnected and
        // the player logged out.
        _gameStateManager.CurrentState = GameState.NotConnected;
        _player.IsLoggedIn = false;

        StatusChanged?.Invoke(LoginStatus.OpeningPage);
        await _browserManager.LoadAndWaitAsync(GameUrl);
        await WaitUntilAsync(() => IsTrueAsync(DefaultScript.IsLoginPageLoaded), "the login page");

        StatusChanged?.Invoke(LoginStatus.LoggingIntoGame);
        _browserManager.ExecuteJavaScript(InterpolatedScripts.GetLoginScript(username, password));
        bool loggedIn = false;
        // The assignment records which answer ended the wait; the invalid-credentials check runs
        // only while the login is not yet confirmed, so on refused credentials loggedIn stays
        // false.
        await WaitUntilAsync(async () => (loggedIn = await IsTrueAsync(DefaultScript.IsUserLoggedIn)) || await IsTrueAsync(DefaultScript.AreCredentialsInvalid),
            "the answer to the login");
        if (!loggedIn)
        {
            _logger.Warn($"The game refused the login of [{username}].");
            return LoginAttemptResult.InvalidCredentials;
        }

        StatusChanged?.Invoke(LoginStatus.LoggingIntoWorld);
        string worldId = world.GetWorldId();
        string worldInfo = await InterpolatedScripts.GetWorldObjectInfoFromLoginScreenAsync(worldId, _browserManager);
        // An empty answer means the world's entry could not be read from the login screen, so the
        // world is not entered.
        if (string.IsNullOrEmpty(worldInfo))
        {
            _logger.Warn($"The world [{worldId}] is not in the player's list of worlds.");
            return LoginAttemptResult.InvalidWorld;
        }

        // A player without towns left in the world no longer plays on it.
        if (!WorldParser.ParseIsPlayingOn(worldInfo))
        {
            _logger.Warn($"[{username}] has no towns left on [{worldId}].");
            return LoginAttemptResult.PlayerConquered;
        }

        // The world is filled from its login-screen entry only once the player is known to still
        // have towns there.
        WorldParser.PopulateWorld(worldInfo, world);
        // The world id is escaped because it goes into the query string of the game address.
        await _browserManager.LoadAndWaitAsync($"{GameUrl}/game?world={Uri.EscapeDataString(worldId)}");

        // The game sends a player it no longer knows in this world back to the login page.
        if (await IsTrueAsync(DefaultScript.IsLoginPageLoaded))
        {
            _logger.Warn($"[{username}] no longer exists on [{worldId}].");
            return LoginAttemptResult.PlayerDeleted;
        }

        // The initial data is read only after the towns are loaded on the page.
        await _browserManager.WaitUntilTownsAreLoadedAsync();

        StatusChanged?.Invoke(LoginStatus.LoadingData);
        InitialPlayerData data = PlayerParser.ParseInitialData(
            await _browserManager.EvaluateScriptAsync<string>(DefaultScript.GetInitialWorldData.GetJavascript()));
        // Credentials, ids, the CSRF token and the world start are set before the database and
        // town updates below run.
        _player.SetPlayerCredentials(username, password, world);
        _player.ID = data.PlayerId;
        _player.CsrfToken = data.CsrfToken;
        _player.DefaultTownID = data.DefaultTownId;
        world.WorldStart = data.WorldStart;

        await _databaseManager.GetCurrentUser();
        await _gameDataManager.UpdatePlayerTownsAsync();
        await _gameDataManager.UpdateVillagesAsync();

        // IsLoggedIn and Connected are set only after every update above has finished; an
        // exception from any of them leaves both as reset at the start.
        _player.IsLoggedIn = true;
        _gameStateManager.CurrentState = GameState.Connected;
        _logger.Success($"Logged in as [{username}] on [{worldId}] with {_player.Towns.Count} towns.");
        return LoginAttemptResult.Success;
    }

    private Task<bool> IsTrueAsync(DefaultScript script) => _browserManager.EvaluateScriptAsync<bool>(script.GetJavascript());

    private static async Task WaitUntilAsync(Func<Task<bool>> condition, string what)
    {
        // The deadline is checked only after a failed poll, so the condition always runs at least
        // once and the wait can pass 30 seconds by one poll and one interval.
        DateTime giveUpAt = DateTime.Now + _pageTimeout;
        while (!await condition())
        {
            if (DateTime.Now > giveUpAt)
            {
                throw new TimeoutException($"The game page did not show {what} within {_pageTimeout.TotalSeconds:0} seconds.");
            }

            await Task.Delay(_pollInterval);
        }
    }
}
