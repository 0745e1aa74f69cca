using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using GrepoBot.Client.Common;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Entities;
using GrepoBot.Lang;
using ReactiveUI;

namespace GrepoBot.Client.Pages.WorldPage;

/// <summary>
///     View model backing the World page, exposing the connected world's data and
///     static configuration projected into UI-ready, presentation-formatted values.
/// </summary>
public class WorldDataViewModel : ViewModelBase
{
    private readonly ILogger _logger;
    private readonly Player _player;

    private bool _isLoaded;

    private string _worldName = string.Empty;
    private string _worldId = string.Empty;
    private string _description = string.Empty;
    private bool _hasDescription;
    private string _worldStart = string.Empty;
    private string _gameSpeed = string.Empty;
    private string _unitSpeed = string.Empty;
    private string _endgameSpeed = string.Empty;
    private string _worldAge = string.Empty;
    private string _lastLogin = string.Empty;
    private bool _hasLastLogin;
    private bool _isRecommended;
    private bool _isWorldMasters;
    private bool _hasEnded;
    private string _endedAt = string.Empty;
    private string _endgameType = string.Empty;
    private string _systemType = string.Empty;
    private string _allianceCap = string.Empty;
    private string _nightBonus = string.Empty;
    private string _beginnerProtection = string.Empty;
    private string _morale = string.Empty;
    private string _startingTowns = string.Empty;

    /// <summary>
    ///     Indicates whether world data has been loaded; <c>false</c> signals a skeleton placeholder state
    ///     so loading and not-connected both render as a uniform skeleton and no real data appears before load.
    /// </summary>
    public bool IsLoaded
    {
        get => _isLoaded;
        private set => this.RaiseAndSetIfChanged(ref _isLoaded, value);
    }

    // --- Metadata (header) ---

    /// <summary>
    ///     Gets the world's display name.
    /// </summary>
    public string WorldName
    {
        get => _worldName;
        private set => this.RaiseAndSetIfChanged(ref _worldName, value);
    }

    /// <summary>
    ///     Gets the world's identifier.
    /// </summary>
    public string WorldId
    {
        get => _worldId;
        private set => this.RaiseAndSetIfChanged(ref _worldId, value);
    }

    /// <summary>
    ///     Gets the world's description text; empty when the world has no description.
    /// </summary>
    public string Description
    {
        get => _description;
        private set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    /// <summary>
    ///     Indicates whether the world has a description to surface (hides its hero block when absent).
    /// </summary>
    public bool HasDescription
    {
        get => _hasDescription;
        private set => this.RaiseAndSetIfChanged(ref _hasDescription, value);
    }

    // --- Timeline ---

    /// <summary>
    ///     Gets the world's start date, formatted for presentation.
    /// </summary>
    public string WorldStart
    {
        get => _worldStart;
        private set => this.RaiseAndSetIfChanged(ref _worldStart, value);
    }

    /// <summary>
    ///     Gets the world's game speed multiplier, formatted for presentation.
    /// </summary>
    public string GameSpeed
    {
        get => _gameSpeed;
        private set => this.RaiseAndSetIfChanged(ref _gameSpeed, value);
    }

    /// <summary>
    ///     Gets the world's unit speed multiplier, formatted for presentation.
    /// </summary>
    public string UnitSpeed
    {
        get => _unitSpeed;
        private set => this.RaiseAndSetIfChanged(ref _unitSpeed, value);
    }

    /// <summary>
    ///     Gets the world's end-game speed, or N/A when unknown.
    /// </summary>
    public string EndgameSpeed
    {
        get => _endgameSpeed;
        private set => this.RaiseAndSetIfChanged(ref _endgameSpeed, value);
    }

    /// <summary>
    ///     Gets the world's age: the number of whole days since the world started,
    ///     presentation-formatted into a localized day count, or N/A when the start date is unavailable.
    /// </summary>
    public string WorldAge
    {
        get => _worldAge;
        private set => this.RaiseAndSetIfChanged(ref _worldAge, value);
    }

    // --- Presence ---

    /// <summary>
    ///     Gets the player's last login in the world, formatted for presentation.
    /// </summary>
    public string LastLogin
    {
        get => _lastLogin;
        private set => this.RaiseAndSetIfChanged(ref _lastLogin, value);
    }

    /// <summary>
    ///     Indicates whether the player has a recorded last login in the world.
    /// </summary>
    public bool HasLastLogin
    {
        get => _hasLastLogin;
        private set => this.RaiseAndSetIfChanged(ref _hasLastLogin, value);
    }

    // --- Markers ---

    /// <summary>
    ///     Indicates whether Grepolis recommends this world to new players.
    /// </summary>
    public bool IsRecommended
    {
        get => _isRecommended;
        private set => this.RaiseAndSetIfChanged(ref _isRecommended, value);
    }

    /// <summary>
    ///     Indicates whether this is a World Masters (high-skill elite) world.
    /// </summary>
    public bool IsWorldMasters
    {
        get => _isWorldMasters;
        private set => this.RaiseAndSetIfChanged(ref _isWorldMasters, value);
    }

    /// <summary>
    ///     Indicates whether the world has concluded.
    /// </summary>
    public bool HasEnded
    {
        get => _hasEnded;
        private set => this.RaiseAndSetIfChanged(ref _hasEnded, value);
    }

    /// <summary>
    ///     Gets a localized "ended on" label for concluded worlds; empty while the world is still active.
    /// </summary>
    public string EndedAt
    {
        get => _endedAt;
        private set => this.RaiseAndSetIfChanged(ref _endedAt, value);
    }

    // --- Mechanics ---

    /// <summary>
    ///     Gets the world's end-game type (wonders, domination or Olympus).
    /// </summary>
    public string EndgameType
    {
        get => _endgameType;
        private set => this.RaiseAndSetIfChanged(ref _endgameType, value);
    }

    /// <summary>
    ///     Combines conquest versus revolt with its ruleset hours as a localized system-type label.
    /// </summary>
    public string SystemType
    {
        get => _systemType;
        private set => this.RaiseAndSetIfChanged(ref _systemType, value);
    }

    /// <summary>
    ///     Gets the alliance membership cap, formatted for presentation.
    /// </summary>
    public string AllianceCap
    {
        get => _allianceCap;
        private set => this.RaiseAndSetIfChanged(ref _allianceCap, value);
    }

    /// <summary>
    ///     Gets the night bonus window (hours, e.g. "02:00 – 08:00"), or N/A when not active.
    /// </summary>
    public string NightBonus
    {
        get => _nightBonus;
        private set => this.RaiseAndSetIfChanged(ref _nightBonus, value);
    }

    /// <summary>
    ///     Gets the beginner protection duration, formatted for presentation.
    /// </summary>
    public string BeginnerProtection
    {
        get => _beginnerProtection;
        private set => this.RaiseAndSetIfChanged(ref _beginnerProtection, value);
    }

    /// <summary>
    ///     Gets the world's morale level.
    /// </summary>
    public string Morale
    {
        get => _morale;
        private set => this.RaiseAndSetIfChanged(ref _morale, value);
    }

    /// <summary>
    ///     Gets the number of towns a new player starts with, formatted for presentation.
    /// </summary>
    public string StartingTowns
    {
        get => _startingTowns;
        private set => this.RaiseAndSetIfChanged(ref _startingTowns, value);
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="WorldDataViewModel" /> class.
    /// </summary>
    /// <param name="logger">Logger for diagnostic output.</param>
    /// <param name="player">The connected player whose world data is displayed.</param>
    /// <param name="gameStateManager">Manager signalling when the game state changes.</param>
    /// <param name="mainThreadScheduler">Scheduler used to dispatch updates onto the UI thread.</param>
    public WorldDataViewModel(ILogger logger, Player player, IGameStateManager gameStateManager,
        IScheduler mainThreadScheduler)
    {
        _logger = logger;
        _player = player;

        // WhenAnyValue emits the current state on subscribe, so an already connected session loads
        // at construction. ObserveOn keeps the property setters on the UI thread.
        gameStateManager
            .WhenAnyValue(x => x.CurrentState)
            .ObserveOn(mainThreadScheduler)
            .Subscribe(OnGameStateChanged);
    }

    private void OnGameStateChanged(GameState state)
    {
        // States other than Connected and NotConnected leave the page as it is.
        switch (state)
        {
            case GameState.Connected:
                LoadWorldData();
                break;
            case GameState.NotConnected:
                // Only the flag is reset; the old world's values stay in the properties, hidden
                // behind the skeleton, until the next load overwrites them all.
                IsLoaded = false;
                break;
        }
    }

    private void LoadWorldData()
    {
        // Read on every load, so reconnecting to another world picks up that world.
        var world = _player.World;
        // Returns without touching IsLoaded, so a page already showing the skeleton keeps showing
        // it.
        if (world == null)
        {
            _logger.Debug("World data requested before the world was selected.");
            return;
        }

        // --- Metadata ---
        WorldName = string.IsNullOrWhiteSpace(world.Name) ? world.GetWorldId() : world.Name;
        WorldId = world.GetWorldId();
        Description = world.Description ?? string.Empty;
        // Whitespace-only text still lands in Description, but this flag stays false, so that
        // block is hidden.
        HasDescription = !string.IsNullOrWhiteSpace(world.Description);

        IsRecommended = world.IsRecommended;
        IsWorldMasters = world.IsWorldMasters;
        // HasEnded and EndedAt both follow EndedAt, so the badge text is empty exactly when
        // HasEnded is false. The date uses the culture's short date ("d") with no time.
        HasEnded = world.EndedAt.HasValue;
        EndedAt = world.EndedAt.HasValue
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.World_Badge_Ended,
                world.EndedAt.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture))
            : string.Empty;

        HasLastLogin = world.LoggedInAt.HasValue;
        // Empty rather than N/A when there is no login, because HasLastLogin hides the line.
        // FormatDateTime therefore never yields N/A here.
        LastLogin = world.LoggedInAt.HasValue
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.World_Lbl_LastLogin,
                FormatDateTime(world.LoggedInAt))
            : string.Empty;

        // --- Timeline ---
        var startDate = world.WorldStart ?? world.StartedAt;
        // WorldStart takes precedence over StartedAt, and the same value feeds the age, so start
        // date and age always agree.
        WorldStart = FormatDateTime(startDate);
        // For an ended world the age is frozen at the end date instead of growing with the clock.
        WorldAge = FormatWorldAge(startDate, world.EndedAt);

        // --- Mechanics ---
        GameSpeed = FormatSpeed(world.WorldSpeed);
        UnitSpeed = FormatSpeed(world.UnitSpeed);
        EndgameType = FormatEndgameType(world.EndgameType);
        // Shown as received, without the "×" suffix the other speeds get.
        EndgameSpeed = string.IsNullOrWhiteSpace(world.EndgameSpeed) ? Resources.Common_Lbl_NA : world.EndgameSpeed;
        // The hours are always formatted, even when zero.
        SystemType = FormatSystemType(world.ConquestType, world.ConquestOrRevoltDurationHours);
        // A limit of zero or less shows as N/A, not "0 members".
        AllianceCap = FormatCount(world.AllianceMembersLimit, Resources.World_Val_Members);
        NightBonus = FormatNightBonus(world.NightBonusFrom, world.NightBonusTo);
        BeginnerProtection = FormatCount(world.NewPlayersProtectionDays, Resources.World_Val_Days);
        Morale = string.IsNullOrWhiteSpace(world.Morale) ? Resources.Common_Lbl_NA : world.Morale;
        // Unlike the FormatCount fields, zero here prints "0" and only a missing value gives N/A.
        StartingTowns = world.StartingCitiesCount?.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        ?? Resources.Common_Lbl_NA;

        // Set last so the skeleton lifts only after every property below has been filled in.
        IsLoaded = true;
        _logger.Debug($"World page loaded for [{WorldId}].");
    }

    // --- Presentation-formatting helpers ---

    private static string FormatDateTime(DateTime? value)
    {
        // "g" is the culture's short date plus short time.
        return value?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ??
               Resources.Common_Lbl_NA;
    }

    /// <summary>
    ///     Computes the world's age as the number of whole days since its start, capped at the
    ///     world's end when concluded, and formats it as a localized age line; N/A when the start
    ///     date is unavailable.
    /// </summary>
    private static string FormatWorldAge(DateTime? started, DateTime? ended)
    {
        if (started == null) return Resources.Common_Lbl_NA;

        // DateTime.Now is local time, so the day count ticks over at local midnight relative to
        // the stored start.
        var anchor = ended ?? DateTime.Now;
        // The cast truncates toward zero, so 3.9 days gives 3. A start in the future goes negative
        // and is clamped to 0.
        var days = Math.Max(0, (int)(anchor - started.Value).TotalDays);
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.World_Val_Days, days);
    }

    /// <summary>
    ///     Formats a speed multiplier for display, e.g. 1 &#8594; "1×"; N/A when unknown.
    /// </summary>
    private static string FormatSpeed(int? speed)
    {
        // No range check, so 0 prints "0×". 3 prints "3×".
        return speed == null ? Resources.Common_Lbl_NA : $"{speed.Value}×";
    }

    /// <summary>
    ///     Formats a localized count in one of the world's counted units (members, days), treating a
    ///     missing or non-positive value as N/A.
    /// </summary>
    /// <param name="count">The count value, where missing or non-positive means N/A.</param>
    /// <param name="format">Localized format string expecting the count, e.g. "{0} members".</param>
    private static string FormatCount(int? count, string format)
    {
        return count == null || count.Value <= 0
            ? Resources.Common_Lbl_NA
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, format, count.Value);
    }

    /// <summary>
    ///     Combines the conquest/revolt mode with its ruleset hours into a localized system-type label.
    /// </summary>
    private static string FormatSystemType(WorldConquestMode mode, int durationHours)
    {
        // Any mode other than Conquest is labelled as revolt.
        var format = mode == WorldConquestMode.Conquest ? Resources.World_Val_Conquest : Resources.World_Val_Revolt;
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, durationHours);
    }

    /// <summary>
    ///     Formats the night bonus window from its start and end timestamps as hours
    ///     ("HH:mm – HH:mm"), or N/A when the window is not active.
    /// </summary>
    private static string FormatNightBonus(DateTime? from, DateTime? to)
    {
        // Only times of day are shown and dates are dropped, so a window spanning midnight reads
        // e.g. "22:00 – 06:00". Both ends are required.
        return from == null || to == null ? Resources.Common_Lbl_NA : $"{from.Value:HH:mm} – {to.Value:HH:mm}";
    }

    /// <summary>
    ///     Formats the raw end-game type id into a human-readable label, e.g. "end_game_type_wonders" →
    ///     "Wonders", or N/A when the id is missing.
    /// </summary>
    private static string FormatEndgameType(string endgameType)
    {
        if (string.IsNullOrWhiteSpace(endgameType)) return Resources.Common_Lbl_NA;

        // Lowercased first so the prefix removal and the checks below ignore case. Replace strips
        // every occurrence of the prefix, not just a leading one.
        var label = endgameType.ToLowerInvariant().Replace("end_game_type_", string.Empty);

        // The checks are substring matches tried in this order, so an id containing both "wonder"
        // and "domination" resolves to Wonders.
        if (label.Contains("wonder")) return Resources.World_Val_Endgame_Wonders;
        if (label.Contains("domination")) return Resources.World_Val_Endgame_Domination;
        if (label.Contains("olymp")) return Resources.World_Val_Endgame_Olympus;

        // Unknown ids fall back to title-cased words, e.g. "end_game_type_world_war" becomes
        // "world war" and then "World War". Casing follows the current culture.
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
            label.Replace('_', ' '));
    }
}
