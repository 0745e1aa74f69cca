/*
 * Gathers extension helpers used across the bot. They check resource affordability, test strings
 * and collections, draw random delays and format numbers. They also load custom scripts and map
 * enums to the exact request strings and JavaScript snippets the game client expects. Each
 * ToRequestString switch and GetJavascript throws NotImplementedException for an enum value it
 * doesn't list, so a new enum member needs a matching case here. TryParseCelebrationType reverses
 * the celebration mapping by scanning every enum value.
 */
using GrepoBot.Models.Bot;
using GrepoBot.Models.Constants;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace GrepoBot.Models.Extensions;

public static class ExtensionMethods
{
    /// <summary>
    /// Every needed resource must be present in current with at least that amount. Extra entries in
    /// current are ignored, and an empty needed map returns true. For example, current {Wood: 500,
    /// Stone: 200} against needed {Wood: 300, Stone: 250} fails on Stone.
    /// </summary>
    public static bool CanAfford(this Dictionary<Resource, int> current, Dictionary<Resource, int> needed)
    {
        foreach (KeyValuePair<Resource, int> resource in needed)
        {
            if (!current.ContainsKey(resource.Key) || current[resource.Key] < resource.Value)
            {
                return false;
            }
        }
        return true;
    }

    public static bool ContainsCaseInsensitive(this string text, string substring)
    {
        // An empty substring matches any text, because IndexOf returns 0 for it.
        return text.IndexOf(substring, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True exactly when Count is zero.
    /// </summary>
    public static bool Empty<T>(this ICollection<T> collection) => collection.Count <= 0;

    public static void FireAndForget(this Task task)
    {
        // On fault, the continuation reads t.Exception, which marks the exception as observed, so
        // it isn't reported as an unobserved task exception. The error itself is discarded, and
        // nothing awaits the task.
        task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Tries the stored path first, then the same file name inside AppPaths.CustomScriptsDirectory,
    /// so a script is still found if the stored folder no longer holds it. Returns an empty string
    /// when neither file exists.
    /// </summary>
    public static async Task<string> GetCodeAsync(this CustomScript script)
    {
        if (File.Exists(script.Filepath))
        {
            return await File.ReadAllTextAsync(script.Filepath);
        }

        string? filename = Path.GetFileName(script.Filepath);
        string fallbackFilepath = Path.Combine(AppPaths.CustomScriptsDirectory, filename);

        if (File.Exists(fallbackFilepath))
        {
            return await File.ReadAllTextAsync(fallbackFilepath);
        }

        return string.Empty;
    }

    public static string GetJavascript(this DefaultScript script) => script switch
    {
        DefaultScript.LoginScript => """
            function setNativeInput(element, value) {
                const getNativeInput = Object.getOwnPropertyDescriptor(element.constructor.prototype, 'value').set;
                getNativeInput.call(element, value);
                element.dispatchEvent(new Event('input', { bubbles: true }));
            }

            function delay(ms) {
                return new Promise(resolve => setTimeout(resolve, ms));
            }

            async function login() {
                // Set username with a delay
                setNativeInput(document.querySelector('#page_login_always-visible_input_player-identifier'), '@username');
                await delay(500);

                // Set password with a delay
                setNativeInput(document.querySelector('#page_login_always-visible_input_password'), '@pass');
                await delay(500);

                // Click the login button
                document.querySelector('#page_login_always-visible_button_login').click();
            }

            // Call the async function
            login();
            """,

        DefaultScript.IsUserLoggedIn => """
            (function() {
                var worlds = document.getElementById('worlds');
                return worlds != null;
            })();
            """,

        DefaultScript.AreCredentialsInvalid => """
            (function() {
                const errorSection = document.querySelector('section[class*="errorMessage__"]');
                return errorSection !== null;
            })();
            """,
        DefaultScript.IsLoginPageLoaded => """
            (function() {
                var app = document.getElementById('app');
                return app != null;
            })();
            """,
        DefaultScript.GetPlayerTownsData => """
            (function() {
                var t_towns = [];
                jQuery.each(ITowns.getTowns(), function (k, object) {
                    var town =
                    {
                        id: object.id,
                        name: object.name,

                        islandX: object.getIslandCoordinateX(),
                        islandY: object.getIslandCoordinateY(),

                        researches: object.researches().attributes,

                        resources: object.resources(),
                        production: object.getProduction(),

                        espionageStorage: object.getEspionageStorage(),

                        god: object.god()
                    };

                    delete town.researches.id;

                    t_towns.push(town);
                });
                return t_towns;
            })();
            """,
        DefaultScript.GetAllTownsResources => """
            (function() {
                var t_towns = [];
                jQuery.each(ITowns.getTowns(), function (k, object) {
                    var town =
                    {
                        id: object.id,
                        resources: object.resources(),
                        espionageStorage: object.getEspionageStorage()
                    };

                    t_towns.push(town);
                });
                return t_towns;
            })();
            """,
        DefaultScript.GetInitialWorldData => """
            (function() {
                 var data =
                 {
                     playerId: Game.player_id,
                     csrfToken: Game.csrfToken,
                     defaultTownId: Game.townId,
                     worldStart: Game.world_start
                 };
                 return data;
            })();
            """,
        DefaultScript.GetBuildingOrders => """
            (function() {
                var building_orders = [];

                jQuery.each(ITowns.getTowns(), function (k, town) {
                    var order_num = 1;

                    jQuery.each(town.buildingOrders().models, function (j, bo) {
                        var orderData = bo.attributes;
                        var buildingOrder = {
                            Id: orderData.id,
                            TownId: orderData.town_id,
                            OrderNumber: order_num,
                            Building: orderData.building_type,
                            ToBeCompletedAt: orderData.to_be_completed_at,
                            TearDown: orderData.tear_down
                        }

                        order_num++;
                        building_orders.push(buildingOrder);
                    });
                });
                return building_orders;
            })();
            """,
        DefaultScript.RefreshMapFarmTowns => """
            (function() {
                if (typeof WMap === 'undefined' || typeof WMap.removeFarmTownLootCooldownIconAndRefreshLootTimers !== 'function') {
                    return 'unavailable';
                }
                setTimeout(function() {
                    try {
                        WMap.removeFarmTownLootCooldownIconAndRefreshLootTimers();
                    } catch (e) {
                        console.log(e);
                    }
                }, 2000);
                return 'scheduled';
            })();
            """,
        DefaultScript.AddJQuery => """
            if (typeof jQuery == 'undefined') {
                var script = document.createElement('script');

                script.src = 'https://ajax.googleapis.com/ajax/libs/jquery/2.1.1/jquery.min.js';
                script.type = 'text/javascript';

                document.getElementsByTagName('head')[0].appendChild(script);
            }
            """,
        _ => throw new NotImplementedException($"Javascript for script `{script}` not implemented!")
    };

    /// <summary>
    /// Any unit type not listed here returns false and is treated as non-naval.
    /// </summary>
    public static bool IsNaval(this UnitType unitType)
        => unitType is UnitType.Big_Transporter or UnitType.Bireme or UnitType.Attack_ship or UnitType.Demolition_ship or UnitType.Small_Transporter or UnitType.Trireme or UnitType.Colonize_Ship or UnitType.Sea_Monster or UnitType.Manticore;

    /// <summary>
    /// Both spans are cut to whole seconds and the upper bound is exclusive, so 30 s to 90.9 s
    /// yields 30 through 89. Random.Next throws if the lower value exceeds the upper.
    /// </summary>
    public static int Next(this Random random, TimeSpan from, TimeSpan to)
    {
        int fromSeconds = (int)from.TotalSeconds;
        int toSeconds = (int)to.TotalSeconds;

        return random.Next(fromSeconds, toSeconds);
    }

    /// <summary>
    /// Passes the range's bounds straight to Random.Next, with the upper bound exclusive.
    /// </summary>
    public static int Next(this Random random, TimeSpanRange range)
    {
        return random.Next(range.LowerBound, range.UpperBound);
    }

    /// <summary>
    /// Values of 1000 or more become thousands with at most one decimal, always using a dot: 1000
    /// gives "1k", 1500 gives "1.5k" and 12340 gives "12.3k". Smaller and negative values use plain
    /// ToString.
    /// </summary>
    public static string ToKiloFormat(this long value)
    {
        if (value >= 1000)
            return (value / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";

        return value.ToString();
    }

    /// <summary>
    /// Widens to long so both overloads share one formatting path.
    /// </summary>
    public static string ToKiloFormat(this int value)
        => ((long)value).ToKiloFormat();

    /// <summary>
    /// Maps each controller to the snake_case name used in game requests.
    /// </summary>
    public static string ToRequestString(this RequestController controller) => controller switch
    {
        RequestController.FrontendBridge => "frontend_bridge",
        RequestController.FarmTownOverviews => "farm_town_overviews",
        RequestController.MapData => "map_data",
        RequestController.TownOverviews => "town_overviews",
        RequestController.BuildingPlace => "building_place",
        RequestController.BuildingHide => "building_hide",
        RequestController.BanditCamp => "bandit_camp",
        RequestController.BuildingMain => "building_main",
        _ => throw new NotImplementedException($"Request string for `{controller}` not implemented!")
    };

    /// <summary>
    /// Maps each action to the snake_case name sent with a request.
    /// </summary>
    public static string ToRequestString(this RequestAction action) => action switch
    {
        RequestAction.Execute => "execute",
        RequestAction.Refetch => "refetch",
        RequestAction.Index => "index",
        RequestAction.GetFarmtownsForTown => "get_farm_towns_for_town",
        RequestAction.GetFarmtownsFromMultipleTowns => "get_farm_towns_from_multiple_towns",
        RequestAction.ClaimLoadsMultiple => "claim_loads_multiple",
        RequestAction.GetChunks => "get_chunks",
        RequestAction.CultureOverview => "culture_overview",
        RequestAction.StartAllCelebrations => "start_all_celebrations",
        RequestAction.StartCelebration => "start_celebration",
        RequestAction.Culture => "culture",
        RequestAction.StoreIron => "store_iron",
        RequestAction.Attack => "attack",
        RequestAction.ClaimReward => "claim_reward",
        RequestAction.Build => "build",
        RequestAction.TearDown => "tear_down",
        RequestAction.CompleteForFree => "complete_for_free",
        _ => throw new NotImplementedException($"Request string for `{action}` not implemented!")
    };

    /// <summary>
    /// Collection names are PascalCase and some differ from the enum name, such as BuildingData
    /// becoming "BuildingBuildDatas".
    /// </summary>
    public static string ToRequestString(this InGameCollection collection) => collection switch
    {
        InGameCollection.Towns => "Towns",
        InGameCollection.BuildingData => "BuildingBuildDatas",
        InGameCollection.BuildingOrders => "BuildingOrders",
        InGameCollection.FarmTowns => "FarmTowns",
        InGameCollection.FarmTownRelations => "FarmTownPlayerRelations",
        InGameCollection.MovementsUnits => "MovementsUnits",
        InGameCollection.Units => "Units",
        InGameCollection.Celebrations => "Celebrations",
        InGameCollection.PlayerHeroes => "PlayerHeroes",
        _ => throw new NotImplementedException($"Request string for collection `{collection}` not implemented!")
    };

    /// <summary>
    /// TryParseCelebrationType relies on these strings, so renaming one changes what it parses.
    /// </summary>
    public static string ToRequestString(this CelebrationType type) => type switch
    {
        CelebrationType.Party => "party",
        CelebrationType.Games => "games",
        CelebrationType.Triumph => "triumph",
        CelebrationType.Theater => "theater",
        _ => throw new NotImplementedException($"Request string for celebration `{type}` not implemented!")
    };

    /// <summary>
    /// Compares ignoring case, so "Games" parses as CelebrationType.Games. With no match, it
    /// returns false and sets type to Party only to fill the out parameter, so callers must check
    /// the return value.
    /// </summary>
    public static bool TryParseCelebrationType(string value, out CelebrationType type)
    {
        foreach (CelebrationType candidate in Enum.GetValues<CelebrationType>())
        {
            if (string.Equals(candidate.ToRequestString(), value, StringComparison.OrdinalIgnoreCase))
            {
                type = candidate;
                return true;
            }
        }

        type = CelebrationType.Party;
        return false;
    }
}
