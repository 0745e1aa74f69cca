/*
 * Reads game state into the shared Player model and sends the game's actions, all through the
 * browser page. A read either evaluates a fixed page script or sends a POST built by
 * SendRequestAsync, whose answer comes back through a correlation id. Parser classes turn the
 * reply text into DTOs, which are then applied in place to the towns, villages and islands Player
 * already caches. Action methods pass the reply to Succeeded, which logs a refusal as a warning
 * and returns a bool, and several replies also update the player's battle points. Islands are
 * added here only by UpdatePlayerTownsAsync, so village reads and town lookups see only what it
 * has cached.
 */
using DynamicData;
using DynamicData.Kernel;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Engine.Parsers;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;
using GrepoBot.Models.Utilities;
using Newtonsoft.Json;

namespace GrepoBot.Engine.Managers;

/// <summary>
/// The bot's way to the game. Reads either run a script in the game page or send a game request
/// through the page (<see cref="SendRequestAsync"/>); the parsers read the replies into the
/// player's entities.
/// </summary>
public class GameDataManager(ILogger logger, IBrowserManager browserManager, IScriptManager scriptManager, Player player)
    : IGameDataManager
{
    /// <summary>
    /// Upper bound on the wait for each game request's answer, passed to SendCorrelatedScriptAsync.
    /// </summary>
    private static readonly TimeSpan _requestTimeout = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger = logger;
    private readonly IBrowserManager _browserManager = browserManager;
    private readonly IScriptManager _scriptManager = scriptManager;

    public Player Player { get; } = player;

    /// <summary>
    /// Reads the player's towns from the page, their islands from the map and the player's
    /// advisers, fury and favor. Towns the page no longer lists are removed.
    /// </summary>
    public async Task UpdatePlayerTownsAsync()
    {
        // The page script yields the towns as a JSON string. The parsed map reply is used only
        // when a town's island is not yet in Player.Islands.
        List<JSONTown> towns = TownParser.ParsePlayerTowns(
            await _browserManager.EvaluateScriptAsync<string>(DefaultScript.GetPlayerTownsData.GetJavascript()));
        var islands = TownParser.ParseIslands(await SendRequestAsync(RequestController.MapData, RequestAction.GetChunks, new { chunks = Array.Empty<object>() }));

        var updated = new List<Town>();
        foreach (JSONTown data in towns)
        {
            // Existing Town objects are updated in place, so fields this method does not set keep
            // their values; unknown ids get a new Town.
            var found = Player.Towns.Lookup(data.Id);
            Town town = found.HasValue ? found.Value : new Town { ID = data.Id };

            // Islands are matched by map coordinates; AddIsland throws when the map reply has no
            // island at them either, which aborts the whole update.
            town.Island = Player.Islands.Items.FirstOrDefault(i => i.X == data.IslandX && i.Y == data.IslandY)
                ?? AddIsland(islands.Where(i => i.X == data.IslandX && i.Y == data.IslandY).ToList(), data);
            town.Name = data.Name;
            // An unknown or missing god name leaves God null instead of failing.
            town.God = Enum.TryParse(data.God, true, out God god) ? god : null;
            town.Production = ReadResources(data.Production);
            // Research keys that do not parse as a Research value, ignoring case, are dropped.
            town.Researches = data.Researches
                .Where(research => Enum.TryParse<Research>(research.Key, true, out _))
                .ToDictionary(research => Enum.Parse<Research>(research.Key, true), research => research.Value);
            // Missing wood, stone or iron count as 0, while missing storage or population stay
            // null rather than 0.
            town.ApplyState(new TownStateUpdate(data.Id, data.Resources.GetValueOrDefault("wood"), data.Resources.GetValueOrDefault("stone"), data.Resources.GetValueOrDefault("iron"))
            {
                Storage = data.Resources.TryGetValue("storage", out int storage) ? storage : null,
                AvailablePopulation = data.Resources.TryGetValue("population", out int population) ? population : null,
                EspionageStorage = data.EspionageStorage,
            });
            updated.Add(town);
        }

        // One Edit call applies the change as a single batch. Towns still listed are added or
        // updated and every other key is removed, e.g. a cache of 1,2,3 with page towns 2,3,4 ends
        // as 2,3,4. ToList takes the keys before the removal changes the cache.
        Player.Towns.Edit(cache =>
        {
            cache.AddOrUpdate(updated);
            cache.RemoveKeys(cache.Keys.Except(updated.Select(town => town.ID)).ToList());
        });

        // One refetch of two models serves both the adviser parse and the gods parse.
        string playerData = await RefetchAsync([], "PremiumFeatures", "PlayerGods");
        foreach (var (adviser, expiresAt) in PlayerParser.ParsePremiumAdvisers(playerData))
        {
            Player.SetAdviserExpiration(adviser, expiresAt);
        }

        PlayerGodsData gods = PlayerParser.ParsePlayerGods(playerData);
        Player.Fury = gods.CurrentFury;
        Player.SetInitialMaxFavorAndFury(gods.MaxFavor, gods.MaxFury);
        // Cleared first, so a god missing from the reply does not keep its old favor.
        Player.Favor.Clear();
        foreach (var (godName, favor) in gods.CurrentFavor)
        {
            Player.Favor[godName] = favor;
        }

        _logger.Debug($"Read {updated.Count} towns of the player.");
    }

    public async Task UpdateAllTownsResourcesAsync()
    {
        string json = await _browserManager.EvaluateScriptAsync<string>(DefaultScript.GetAllTownsResources.GetJavascript());
        foreach (TownStateUpdate update in TownParser.ParseAllTownsResources(json))
        {
            // Updates for towns that are not in the cache are ignored.
            Player.Towns.Lookup(update.TownId).IfHasValue(town => town.ApplyState(update));
        }
    }

    /// <summary>
    /// Reads every town's buildings and whether its in-game queue is full.
    /// </summary>
    public async Task UpdateBuildingsAsync()
    {
        foreach (Town town in Player.Towns.Items)
        {
            // One script call per town, so this read takes as many browser round trips as the
            // player has towns.
            TownBuildingData data = BuildingParser.ParseBuildingData(await InterpolatedScripts.GetBuildingDatasForTown(town.ID, _browserManager));
            town.BuildingQueue.IsInGameFull = data.IsInGameQueueFull;
            foreach (var (type, state) in data.Buildings)
            {
                town.Buildings[type].ApplyState(state);
            }
        }
    }

    public async Task UpdateBuildingOrdersAsync()
    {
        List<BuildingOrder> orders = BuildingParser.ParseBuildingOrders(
            await _browserManager.EvaluateScriptAsync<string>(DefaultScript.GetBuildingOrders.GetJavascript()));
        foreach (Town town in Player.Towns.Items)
        {
            // All orders are read once and split by town id; a town with no order is passed an
            // empty sequence.
            town.BuildingQueue.ReplaceInGameOrders(orders.Where(order => order.TownId == town.ID));
        }
    }

    /// <summary>
    /// Resources, buildings and in-game orders of every town.
    /// </summary>
    public async Task UpdateBuildingDataAsync(bool manualRefresh)
    {
        if (manualRefresh)
        {
            _logger.Info("Refreshing the building data of every town...");
        }

        // Three reads run in sequence; an exception in one skips the reads after it.
        await UpdateAllTownsResourcesAsync();
        await UpdateBuildingsAsync();
        await UpdateBuildingOrdersAsync();
    }

    public async Task<bool> UpgradeBuildingAsync(Town town, Building building, UpgradeType upgradeType)
    {
        // Every upgrade type other than Downgrade sends Build.
        RequestAction action = upgradeType == UpgradeType.Downgrade ? RequestAction.TearDown : RequestAction.Build;
        // The building id is the building's name in lower case, so a name printing as "Main" is
        // sent as "main".
        string reply = await SendRequestAsync(RequestController.BuildingMain, action, new { building_id = building.Name.ToString().ToLower() }, town.ID);
        return Succeeded(reply, $"{upgradeType} of [{building.Name}] in [{town.Name}]");
    }

    public async Task<bool> CompleteBuildingOrderForFreeAsync(Town town, BuildingOrder order)
    {
        string reply = await SendRequestAsync(RequestController.BuildingMain, RequestAction.CompleteForFree, new { order_id = order.ID }, town.ID);
        return Succeeded(reply, $"Free completion of [{order.Building}] in [{town.Name}]");
    }

    public Task<int?> GetCurrentTownIdAsync() => InterpolatedScripts.GetCurrentTownIdAsync(_browserManager);

    public async Task UpdateHeroesAsync()
    {
        List<HeroAssignment> heroes = TownParser.ParseHeroes(await RefetchAsync([InGameCollection.PlayerHeroes]));
        foreach (Town town in Player.Towns.Items)
        {
            town.Hero = heroes.FirstOrDefault(hero => hero.HomeTownId == town.ID)?.Hero;
        }
    }

    public async Task<int?> GetGoldAsync() => PlayerParser.ParseGold(await RefetchAsync([], "PlayerLedger"));

    public async Task<int?> GetAvailableBattlePointsAsync()
    {
        int? battlePoints = PlayerParser.ParseBattlePoints(await RefetchAsync([], "PlayerKillpoints"));
        // Cached on Player even when the parse gives null.
        Player.AvailableBattlePoints = battlePoints;
        return battlePoints;
    }

    public async Task<CultureOverview> GetCultureOverviewAsync() =>
        CultureParser.ParseCultureOverview(await SendRequestAsync(RequestController.TownOverviews, RequestAction.CultureOverview));

    /// <summary>
    /// One request per town; the towns' answers are joined into one overview.
    /// </summary>
    public async Task<CultureOverview> GetCultureStateAsync()
    {
        var states = new List<CultureOverview>();
        foreach (Town town in Player.Towns.Items)
        {
            states.Add(CultureParser.ParseCultureOverview(await SendRequestAsync(RequestController.BuildingPlace, RequestAction.Culture, townId: town.ID)));
        }

        // Level and points are taken from the first town's reply, while running celebrations are
        // joined over all towns. Startable celebrations are null if any town's reply has none.
        // With no towns, the three values are null and StartableCelebrations is an empty
        // dictionary, because All is true on an empty list.
        return new CultureOverview
        {
            CultureLevel = states.FirstOrDefault()?.CultureLevel,
            CulturePoints = states.FirstOrDefault()?.CulturePoints,
            CulturePointsForNextLevel = states.FirstOrDefault()?.CulturePointsForNextLevel,
            RunningCelebrations = states.SelectMany(state => state.RunningCelebrations).ToList(),
            StartableCelebrations = states.All(state => state.StartableCelebrations is not null)
                ? states.SelectMany(state => state.StartableCelebrations!).ToDictionary()
                : null,
        };
    }

    /// <summary>
    /// Starting for all towns goes to the town overviews controller without a town id; the
    /// single-town variant below sends the town id to the place building.
    /// </summary>
    public async Task<CelebrationStartResult> StartAllCelebrationsAsync(CelebrationType type) =>
        ReadCelebrationStart(await SendRequestAsync(RequestController.TownOverviews, RequestAction.StartAllCelebrations,
            new { celebration_type = type.ToRequestString() }));

    public async Task<CelebrationStartResult> StartCelebrationAsync(Town town, CelebrationType type) =>
        ReadCelebrationStart(await SendRequestAsync(RequestController.BuildingPlace, RequestAction.StartCelebration,
            new { celebration_type = type.ToRequestString() }, town.ID));

    public async Task<HideState> GetHideAsync(Town town) =>
        HideParser.ParseHide(await SendRequestAsync(RequestController.BuildingHide, RequestAction.Index, townId: town.ID));

    /// <summary>
    /// Moves the amount of the town's iron into its hide.
    /// </summary>
    public async Task<bool> StoreSilverInHideAsync(Town town, int amount)
    {
        // The amount goes in the iron_to_store field; FarmingManager's StoreSilverAsync caps it by
        // the hide's room and the town's silver before calling.
        string reply = await SendRequestAsync(RequestController.BuildingHide, RequestAction.StoreIron, new { iron_to_store = amount }, town.ID);
        return Succeeded(reply, $"Storing {amount} silver in the hide of [{town.Name}]");
    }

    /// <summary>
    /// Reads the units at home in every town.
    /// </summary>
    public async Task UpdateUnitsAsync()
    {
        string reply = await RefetchAsync([InGameCollection.Units]);
        foreach (Town town in Player.Towns.Items)
        {
            // A town whose home units are missing from the reply gets an empty collection rather
            // than null.
            town.Units = TownParser.ParseHomeUnits(reply, town.ID) ?? [];
        }
    }

    public async Task<BanditCampState> GetBanditCampAsync() =>
        BanditCampParser.ParseBanditCamp(await SendRequestAsync(RequestController.BanditCamp, RequestAction.Index));

    public async Task<BanditCampAttackResult> AttackBanditCampAsync(Town town, IReadOnlyDictionary<UnitType, int> units)
    {
        // Units are sent keyed by each UnitType's ToString name with its count.
        BanditCampAttackResult result = BanditCampParser.ParseAttack(await SendRequestAsync(RequestController.BanditCamp, RequestAction.Attack,
            new { units = units.ToDictionary(unit => unit.Key.ToString(), unit => unit.Value) }, town.ID));
        if (result.AvailableBattlePoints is int battlePoints)
        {
            Player.AvailableBattlePoints = battlePoints;
        }

        return result;
    }

    /// <summary>
    /// Collects the pending reward into the town or stores it in the camp.
    /// </summary>
    public async Task<bool> ClaimBanditCampRewardAsync(Town town, BanditCampRewardHandling handling)
    {
        // The handling value's name in lower case selects the reward mode.
        string reply = await SendRequestAsync(RequestController.BanditCamp, RequestAction.ClaimReward, new { mode = handling.ToString().ToLower() }, town.ID);
        return Succeeded(reply, $"Claiming the bandit camp reward ({handling}) in [{town.Name}]");
    }

    /// <summary>
    /// Reads the farm villages on the player's islands and the player's relation to each.
    /// </summary>
    public async Task UpdateVillagesAsync()
    {
        string reply = await RefetchAsync([InGameCollection.FarmTowns, InGameCollection.FarmTownRelations]);
        // Relations are indexed by farm town id; a village with no relation in this reply keeps
        // its earlier relation state.
        Dictionary<int, VillageRelation> relations = FarmingParser.ParseVillageRelations(reply).ToDictionary(relation => relation.FarmTownId);

        var updated = new List<Village>();
        foreach (FarmTownData data in FarmingParser.ParseFarmTowns(reply))
        {
            Island? island = Player.Islands.Items.FirstOrDefault(i => i.X == data.IslandX && i.Y == data.IslandY);
            // A village whose island is not in Player.Islands is skipped, and the removal below
            // then drops it from the cache.
            if (island is null)
            {
                continue;
            }

            var found = Player.Villages.Lookup(data.ID);
            Village village = found.HasValue ? found.Value : new Village { ID = data.ID };
            village.Name = data.Name;
            village.NumberOnIsland = data.NumberOnIsland;
            village.Offer = data.Offer;
            village.Demand = data.Demand;
            village.Island = island;
            if (relations.TryGetValue(data.ID, out VillageRelation? relation))
            {
                village.ApplyRelation(relation);
            }

            updated.Add(village);
        }

        Player.Villages.Edit(cache =>
        {
            cache.AddOrUpdate(updated);
            cache.RemoveKeys(cache.Keys.Except(updated.Select(village => village.ID)).ToList());
        });
        // Counted after this read's relations are applied, so it matches the refreshed cache.
        Player.UnlockedVillagesCount = updated.Count(village => village.Owned);
    }

    public Task<VillageActionResult> UnlockVillageAsync(Village village, Town town) => SendVillageActionAsync(village, town, "unlock");

    public Task<VillageActionResult> UpgradeVillageAsync(Village village, Town town) => SendVillageActionAsync(village, town, "upgrade");

    /// <summary>
    /// The option becomes the claim's arguments, e.g. {"option":1}.
    /// </summary>
    public Task<VillageActionResult> ClaimVillageAsync(Village village, Town town, int option) => SendVillageActionAsync(village, town, "claim", new { option });

    /// <summary>
    /// The captain's overview: every town's resources, storage and free population.
    /// </summary>
    public async Task UpdateFarmingOverviewAsync()
    {
        // Applies the captain overview's per-town state in place, the same way
        // UpdateAllTownsResourcesAsync does; towns not cached are ignored.
        foreach (TownStateUpdate update in FarmingParser.ParseFarmingOverview(await SendRequestAsync(RequestController.FarmTownOverviews, RequestAction.Index)))
        {
            Player.Towns.Lookup(update.TownId).IfHasValue(town => town.ApplyState(update));
        }
    }

    /// <summary>
    /// The loot per resource each town can claim now with the option (captain), by town id.
    /// </summary>
    public async Task<Dictionary<int, int>> GetFarmingLoadsAsync(IReadOnlyList<Town> towns, int option) =>
        FarmingParser.ParseMultipleTownsLoads(await SendRequestAsync(RequestController.FarmTownOverviews, RequestAction.GetFarmtownsFromMultipleTowns,
            new { town_ids = towns.Select(town => town.ID) }), option);

    /// <summary>
    /// Claims the ready villages of the towns' islands at once (captain) and applies the towns' new state.
    /// </summary>
    public async Task<bool> ClaimFarmingLoadsAsync(IReadOnlyList<Town> towns, int option)
    {
        // town_ids serializes as a JSON array, e.g. [101,102], beside the option.
        string reply = await SendRequestAsync(RequestController.FarmTownOverviews, RequestAction.ClaimLoadsMultiple,
            new { town_ids = towns.Select(town => town.ID), option });
        // On refusal no town state is applied.
        if (!Succeeded(reply, "Claiming the farm villages' loot"))
        {
            return false;
        }

        foreach (TownStateUpdate update in FarmingParser.ParseClaimLoadsMultiple(reply))
        {
            Player.Towns.Lookup(update.TownId).IfHasValue(town => town.ApplyState(update));
        }

        return true;
    }

    /// <summary>
    /// The loot per resource the town can claim now with the option, and when the first village
    /// on its island can be looted (owned villages come first).
    /// </summary>
    public async Task<(int Claimable, DateTime NextLootAt)> GetTownFarmVillagesAsync(Town town, int option)
    {
        string reply = await SendRequestAsync(RequestController.FarmTownOverviews, RequestAction.GetFarmtownsForTown, townId: town.ID);
        // Both values come from the same reply, so each call costs one request.
        return (FarmingParser.ParseClaimableResources(reply, option), FarmingParser.ParseNextLootTime(reply));
    }

    public Task RefreshMapFarmTownsAsync() => _browserManager.EvaluateScriptAsync<string>(DefaultScript.RefreshMapFarmTowns.GetJavascript());

    /// <summary>
    /// Reloads the game page, waits for the towns and injects the enabled scripts again.
    /// </summary>
    public async Task ReloadGameAsync()
    {
        _logger.Info("Reloading the game...");
        // Reload first, then wait for the towns, then inject, so the scripts go into the newly
        // loaded page.
        await _browserManager.ReloadAndWaitAsync();
        await _browserManager.WaitUntilTownsAreLoadedAsync();
        await _scriptManager.InjectAllEnabledScriptsAsync();
    }

    private async Task<VillageActionResult> SendVillageActionAsync(Village village, Town town, string action, object? arguments = null)
    {
        // Village actions go through the frontend bridge against the village's relation model,
        // e.g. "FarmTownPlayerRelation/55" with action "claim"; null arguments are sent as {}.
        VillageActionResult result = FarmingParser.ParseVillageActionResponse(await SendRequestAsync(RequestController.FrontendBridge, RequestAction.Execute,
            new { model_url = $"FarmTownPlayerRelation/{village.RelationID}", action_name = action, arguments = arguments ?? new { } }, town.ID));

        // Applied before the success check, so a refused action still updates the villages that
        // the reply lists.
        foreach (VillageRelation relation in result.UpdatedRelations)
        {
            // Relations for villages that are not cached are ignored.
            var found = Player.Villages.Lookup(relation.FarmTownId);
            if (found.HasValue)
            {
                found.Value.ApplyRelation(relation);
                // Emitted again so the island's list of owned villages sees the change.
                Player.Villages.AddOrUpdate(found.Value);
            }
        }

        if (result.AvailableBattlePoints is int battlePoints)
        {
            Player.AvailableBattlePoints = battlePoints;
        }

        if (!result.Success)
        {
            _logger.Warn($"The game refused to {action} [{village.Name}]: {result.Error}");
        }

        return result;
    }

    private CelebrationStartResult ReadCelebrationStart(string reply)
    {
        CelebrationStartResult result = CultureParser.ParseCelebrationStart(reply);
        if (result.AvailableBattlePoints is int battlePoints)
        {
            Player.AvailableBattlePoints = battlePoints;
        }

        return result;
    }

    private bool Succeeded(string reply, string request)
    {
        // Callers get only the bool; the error text reaches the log as a warning.
        GameActionResult result = GameJson.ParseActionResult(reply);
        if (!result.Success)
        {
            _logger.Warn($"{request} was refused by the game: {result.Error}");
        }

        return result.Success;
    }

    private Island AddIsland(List<(int ID, int X, int Y, int SeaID, int Type, bool IsRock, Resource Rare, Resource Plenty)> found, JSONTown town)
    {
        // Only the first matching island is used.
        if (found.Count == 0)
        {
            throw new InvalidOperationException($"The map has no island at [{town.IslandX},{town.IslandY}] for town [{town.Name}].");
        }

        var (id, x, y, seaId, type, isRock, rare, plenty) = found[0];
        // The island starts with an empty name and is added to the shared cache, so later towns at
        // the same coordinates find it in Player.Islands.
        var island = new Island(Player, id, x, y, seaId, type, isRock, rare, plenty, string.Empty);
        Player.Islands.AddOrUpdate(island);
        return island;
    }

    /// <summary>
    /// Every Resource value gets an entry, 0 when absent, looked up by the value's name in lower
    /// case.
    /// </summary>
    private static Dictionary<Resource, int> ReadResources(Dictionary<string, int> values) =>
        Enum.GetValues<Resource>().ToDictionary(resource => resource, resource => values.GetValueOrDefault(resource.ToString().ToLower()));

    /// <summary>
    /// Asks the game for the current records of the given collections and models
    /// (<c>frontend_bridge/refetch</c>).
    /// </summary>
    private Task<string> RefetchAsync(InGameCollection[] collections, params string[] models) =>
        SendRequestAsync(RequestController.FrontendBridge, RequestAction.Refetch,
            new { collections = collections.Select(collection => collection.ToRequestString()), models });

    /// <summary>
    /// Sends a game request through the page: the page fetches
    /// <c>/game/{controller}?action={action}&amp;town_id={townId}&amp;h={csrf token}</c> on the
    /// game's address, posting <paramref name="parameters"/> as JSON in the form field
    /// <c>json</c>, and answers with the reply text (a failed fetch answers <c>{"error"}</c>).
    /// A new game call is a member that sends its controller and action here and reads the reply
    /// with a parser.
    /// </summary>
    private Task<string> SendRequestAsync(RequestController controller, RequestAction action, object? parameters = null, int? townId = null)
    {
        // town_id is added only when a town is given, and the CSRF token is URL-escaped and sent
        // as h, empty when null. For controller c, action a and town 7 the path is
        // /game/c?action=a&town_id=7&h=…
        string url = $"/game/{controller.ToRequestString()}?action={action.ToRequestString()}"
            + (townId is int id ? $"&town_id={id}" : string.Empty)
            + $"&h={Uri.EscapeDataString(Player.CsrfToken ?? string.Empty)}";
        // A fresh id per request goes both into the script's posted message and to
        // SendCorrelatedScriptAsync, which pairs the answer with this call.
        string correlationId = Guid.NewGuid().ToString("N");
        // JsonConvert.ToString turns the URL and the parameters into JavaScript string literals,
        // so quotes in them cannot break the script. The parameters are serialized twice: first to
        // JSON, then as a string literal for the json form field.
        string script = $$"""
            fetch({{JsonConvert.ToString(url)}}, { method: 'POST', credentials: 'same-origin', body: new URLSearchParams({ json: {{JsonConvert.ToString(JsonConvert.SerializeObject(parameters ?? new { }))}} }) })
                .then(function (response) { return response.text(); })
                .catch(function (error) { return JSON.stringify({ error: String(error) }); })
                .then(function (text) { {{JsMessage.PostScript(correlationId, "text")}} });
            """;
        // The task completes with whatever text the script posts under this id, and the wait is
        // bounded by _requestTimeout.
        return _browserManager.SendCorrelatedScriptAsync(script, correlationId, _requestTimeout);
    }
}
