/*
 * Holds the account's identity, session token, credentials and world, plus caches of its islands,
 * towns and villages keyed by ID, which other objects subscribe to. Adviser expirations sit in a
 * private map and are read only through IsAdviserActive. The constructor subscribes to the island
 * cache with DisposeMany, so an island removed or replaced in the cache is disposed, which ends
 * that island's own subscriptions.
 */
using DynamicData;
using GrepoBot.Models.Enums;
using ReactiveUI;
using System;
using System.Collections.Generic;

namespace GrepoBot.Models.Entities;

public class Player : ReactiveObject
{
    public int? AvailableBattlePoints
    {
        get => field;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }
    public string CsrfToken { get; set; }
    public int DefaultTownID { get; set; }

    public int Fury { get; set; }

    public int ID { get; set; }
    public bool IsLoggedIn { get; set; }

    public bool IsPremium { get; set; }
    public int MaxFavor { get; private set; }
    public int MaxFury { get; private set; }
    public string Password { get; set; }
    public Guid UserID { get; set; }
    public int UnlockedVillagesCount { get; set; }
    public string Username { get; set; }
    public World World { get; set; }
    /// <summary>
    /// Each adviser starts at default(DateTime), year 1, so all read as inactive until an
    /// expiration is set. An adviser missing from this map throws on lookup.
    /// </summary>
    private Dictionary<PlayerAdviser, DateTime> Advisers { get; } = new Dictionary<PlayerAdviser, DateTime>
    {
        { PlayerAdviser.Administrator, new DateTime() },
        { PlayerAdviser.Merchant, new DateTime() },
        { PlayerAdviser.Priestess, new DateTime() },
        { PlayerAdviser.Commander, new DateTime() },
        { PlayerAdviser.Captain, new DateTime() }
    };
    public Dictionary<God, int> Favor { get; } = [];
    /// <summary>
    /// Each cache is keyed by the entity's ID, so adding an item whose ID already exists replaces
    /// the earlier item.
    /// </summary>
    public SourceCache<Island, int> Islands { get; } = new SourceCache<Island, int>(island => island.ID);
    public SourceCache<Town, int> Towns { get; } = new SourceCache<Town, int>(town => town.ID);
    public SourceCache<Village, int> Villages { get; } = new SourceCache<Village, int>(village => village.ID);
    private readonly IDisposable _islandsCleanup;

    public Player()
    {
        // The subscription is held in a field for the player's lifetime; DisposeMany disposes each
        // island as it leaves the cache.
        _islandsCleanup = Islands.Connect()
                                 .DisposeMany()
                                 .Subscribe();
    }

    /// <summary>
    /// More than 8 minutes must remain. With an expiry at 12:10, the adviser counts as active
    /// before 12:02 and inactive from 12:02 onward.
    /// </summary>
    public bool IsAdviserActive(PlayerAdviser adviser) => DateTime.Now.AddMinutes(8) < Advisers[adviser];

    /// <summary>
    /// Converts Unix seconds to local time, so IsAdviserActive compares against DateTime.Now on the
    /// same clock.
    /// </summary>
    public void SetAdviserExpiration(PlayerAdviser adviser, long unixTimestampOfExpiration)
        => SetAdviserExpiration(adviser, DateTimeOffset.FromUnixTimeSeconds(unixTimestampOfExpiration).LocalDateTime);

    public void SetAdviserExpiration(PlayerAdviser adviser, DateTime dateTimeOfExpiration)
        => Advisers[adviser] = dateTimeOfExpiration;

    /// <summary>
    /// The only place MaxFavor and MaxFury are set, since their setters are private.
    /// </summary>
    public void SetInitialMaxFavorAndFury(int maxFavor, int maxFury)
    {
        MaxFavor = maxFavor;
        MaxFury = maxFury;
    }

    public void SetPlayerCredentials(string username, string pass, World world)
    {
        Username = username;
        Password = pass;
        World = world;
    }
}
