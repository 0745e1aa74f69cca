/*
 * Tests GameDataManager against a FakePage whose Reply answers every game request with one canned
 * JSON and whose Answer answers page scripts by matching text inside the script. Nearly every test
 * first runs UpdatePlayerTownsAsync, so towns 5001 and 5002 exist before the method under test is
 * called. After that, each test swaps Reply or Answer to shape the next step. Assertions read two
 * things: the requests the page recorded (controller, action, town id, csrf token, params) and the
 * Player model the manager filled. Only the reload test wires in a real ScriptManager and
 * database.
 */
using GrepoBot.Engine.Exceptions;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Abstractions;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Engine;
using Xunit;

namespace GrepoBot.Tests.GameData;

/// <summary>
/// GameDataManager against a page that answers as the game's page and server would.
/// </summary>
[Collection("AppData")]
public class GameDataManagerTests : IDisposable
{
    /// <summary>
    /// Read once from the clock when the class loads. Orders built from it always finish about five
    /// minutes ahead, and each expected finish time is derived from this same number, so the
    /// assertion never depends on when it runs.
    /// </summary>
    private static readonly long _inFiveMinutes = DateTimeOffset.Now.AddMinutes(5).ToUnixTimeSeconds();

    /// <summary>
    /// Carries one research the game data knows and one named "Unknown"; the first test expects
    /// only LootCaverns to survive. Storage and population sit inside "resources" and become
    /// Storage and AvailablePopulation.
    /// </summary>
    private const string ATHENS = """
        {"id":5001,"name":"Athens","islandX":480,"islandY":520,"researches":{"LootCaverns":true,"Unknown":true},
         "resources":{"wood":100,"stone":200,"iron":300,"storage":1000,"population":50},
         "production":{"wood":10,"stone":20,"iron":30},"espionageStorage":7,"god":"zeus"}
        """;

    /// <summary>
    /// Sparta has the same island coordinates as Athens, so both towns map to island 101 in
    /// GameReply. Its empty production and null god check that missing values still parse. Internal
    /// so the login tests reuse it.
    /// </summary>
    internal const string PLAYER_TOWNS = "[" + ATHENS + """
        ,{"id":5002,"name":"Sparta","islandX":480,"islandY":520,"researches":{},"resources":{"wood":1,"stone":2,"iron":3},
          "production":{},"espionageStorage":0,"god":null}]
        """;

    /// <summary>
    /// One reply for every request: each parser reads its own part.
    /// </summary>
    internal static readonly string GameReply = $$"""
        {"json":{"islands":[{"id":101,"x":480,"y":520,"sea_id":54,"type":1,"is_rock":false,"res_rare":"iron","res_plenty":"wood"}],
          "models":{"PremiumFeatures":{"data":{"curator":{{DateTimeOffset.Now.AddDays(1).ToUnixTimeSeconds()}},"captain":null} },
            "PlayerGods":{"data":{"fury":5,"max_favor":500,"max_fury":1000,"production_overview":{"zeus":{"current":230} } } },
            "PlayerLedger":{"data":{"gold":600} },"PlayerKillpoints":{"data":{"att":500,"def":100,"used":200} } },
          "collections":{
            "PlayerHeroes":{"data":[{"d":{"type":"orpheus","level":5,"home_town_id":5002,"cured_at":0} }]},
            "FarmTowns":{"data":[
              {"d":{"id":1,"name":"Olynthos","number_on_island":1,"resource_offer":"wood","resource_demand":"stone","island_x":480,"island_y":520} },
              {"d":{"id":2,"name":"Akanthos","resource_offer":"stone","resource_demand":"iron","island_x":480,"island_y":520} },
              {"d":{"id":9,"name":"Far","number_on_island":1,"resource_offer":"iron","resource_demand":"wood","island_x":1,"island_y":1} }]},
            "FarmTownPlayerRelations":{"data":[{"d":{"id":77,"farm_town_id":1,"relation_status":0,"expansion_stage":0,"upgrade_cost":50} },{"d":{"id":78,"farm_town_id":2,"relation_status":1,"expansion_stage":3} }]} } } }
        """;

    private readonly Logger _logger = TestEnvironment.CreateLogger();
    /// <summary>
    /// Every request gets GameReply unless a test replaces Reply; each parser picks out only its
    /// own section.
    /// </summary>
    private readonly FakePage _page = new() { Reply = _ => GameReply };
    private readonly GameDataManager _game;

    public GameDataManagerTests()
    {
        // No script manager is given here; the reload test builds its own manager with one.
        // CsrfToken "token" is expected on every recorded request.
        _game = new GameDataManager(_logger, _page, null!, new Player { CsrfToken = "token" });
        // Only the towns script (containing both "t_towns" and "production") gets an answer; every
        // other script reads null.
        _page.Answer = script => script.Contains("t_towns") && script.Contains("production") ? PLAYER_TOWNS : null;
    }

    public void Dispose() => _logger.Dispose();

    /// <summary>
    /// Looks the town up on each use, so after an update it returns whichever instance the cache
    /// now holds.
    /// </summary>
    private Town Athens => _game.Player.Towns.Lookup(5001).Value;

    private GameRequest LastRequest => _page.Requests[^1];

    [Fact]
    public async Task Player_towns_get_their_page_data_their_island_and_the_players_advisers_and_favor()
    {
        // The first update sends exactly two requests, in order: the map chunk request for
        // islands, then a refetch of PremiumFeatures and PlayerGods. Neither is tied to a town.
        await _game.UpdatePlayerTownsAsync();

        Assert.Equal(
            [("map_data", "get_chunks", (int?)null, "token"), ("frontend_bridge", "refetch", null, "token")],
            _page.Requests.Select(r => (r.Controller, r.Action, r.TownId, r.Csrf)));
        Assert.Equal(["PremiumFeatures", "PlayerGods"], LastRequest.Params["models"]!.ToObject<string[]>()!);
        Assert.Equal(("Athens", God.Zeus, 7, 1000, 50), (Athens.Name, Athens.God, Athens.EspionageStorage, Athens.Storage, Athens.AvailablePopulation));
        Assert.Equal([100, 200, 300], Athens.Resources.Values);
        Assert.Equal(30, Athens.Production[Resource.Iron]);
        // The research that the enum lacks is dropped instead of failing the parse.
        Assert.Equal(new Dictionary<Research, bool> { [Research.LootCaverns] = true }, Athens.Researches);
        Island island = Assert.Single(_game.Player.Islands.Items);
        Assert.Equal((101, 54, Resource.Iron), (island.ID, island.SeaID, island.Rare));
        // Both towns point to the same Island instance, not to two equal copies.
        Assert.Same(island, _game.Player.Towns.Lookup(5002).Value.Island);
        Assert.True(_game.Player.IsAdviserActive(PlayerAdviser.Administrator));
        Assert.False(_game.Player.IsAdviserActive(PlayerAdviser.Captain));
        // Fury 5 and max favor 500 come from PlayerGods, and Zeus's favor comes from
        // production_overview "current".
        Assert.Equal((5, 500, 230), (_game.Player.Fury, _game.Player.MaxFavor, _game.Player.Favor[God.Zeus]));

        // A town the page no longer lists is dropped; the others are kept as they are.
        Town athens = Athens;
        // The second answer lists Athens alone, so Sparta must be removed from the cache.
        _page.Answer = script => script.Contains("t_towns") ? $"[{ATHENS}]" : null;
        await _game.UpdatePlayerTownsAsync();

        // The same Athens object stays, which shows the update modifies kept towns instead of
        // replacing them; the shared island is kept too.
        Assert.Same(athens, Assert.Single(_game.Player.Towns.Items));
        Assert.Single(_game.Player.Islands.Items);
    }

    [Fact]
    public async Task Building_data_reads_resources_buildings_and_the_in_game_orders_of_every_town()
    {
        await _game.UpdatePlayerTownsAsync();
        // Conditions are tried in order and the first match wins. Each town's build-data script is
        // keyed by its id, the orders script returns both queued orders, and a slimmer towns
        // script carries only resources, storage, population and espionage.
        _page.Answer = script =>
            script.Contains("BuildingBuildData[5001]") ? """
                {"id":5001,"is_building_order_queue_full":true,"building_data":{
                  "main":{"level":24,"can_upgrade":true,"can_tear_down":true,"enough_resources":true,"enough_storage":true,"has_max_level":false,
                    "special":false,"pop":1,"pop_tear_down":1,"build_time":390,"tear_down_time":180,"resources_for":{"wood":1000,"stone":500,"iron":750},
                    "missing_dependencies":{}},
                  "academy":{"level":0,"missing_dependencies":{"barracks":5}},"senate":{"level":3}}}
                """
            : script.Contains("BuildingBuildData[5002]") ? """{"id":5002,"is_building_order_queue_full":false,"building_data":[]}"""
            : script.Contains("building_orders") ? $$"""
                [{"Id":12,"TownId":5001,"OrderNumber":1,"Building":"main","ToBeCompletedAt":{{_inFiveMinutes}},"TearDown":false},
                 {"Id":13,"TownId":5001,"OrderNumber":2,"Building":"hide","ToBeCompletedAt":{{_inFiveMinutes + 60}},"TearDown":true}]
                """
            : script.Contains("t_towns") ? """[{"id":5001,"resources":{"wood":1,"stone":2,"iron":3,"storage":4000,"population":9},"espionageStorage":5}]"""
            : null;

        await _game.UpdateBuildingDataAsync(manualRefresh: false);

        // The slim towns script overwrites the earlier 100/200/300 with 1/2/3, and storage and
        // population likewise.
        Assert.Equal([1, 2, 3], Athens.Resources.Values);
        Assert.Equal((4000, 9), (Athens.Storage, Athens.AvailablePopulation));
        Assert.True(Athens.BuildingQueue.IsInGameFull);
        Building main = Athens.Buildings[BuildingType.Main];
        Assert.Equal((24, true, true, TimeSpan.FromSeconds(390), TimeSpan.FromSeconds(180), 750),
            (main.Level, main.CanUpgrade, main.CanTearDown, main.BuildingTime, main.TearDownTime, main.ResourcesNeeded[Resource.Iron]));
        // A building at level 0 still carries its missing dependency: barracks at level 5.
        Assert.Equal(5, Athens.Buildings[BuildingType.Academy].MissingDependencies[BuildingType.Barracks]);
        // TearDown true reads as Downgrade, and finish times are converted from Unix seconds to
        // local time.
        Assert.Equal(
            [(12, BuildingType.Main, UpgradeType.Upgrade, DateTimeOffset.FromUnixTimeSeconds(_inFiveMinutes).LocalDateTime),
             (13, BuildingType.Hide, UpgradeType.Downgrade, DateTimeOffset.FromUnixTimeSeconds(_inFiveMinutes + 60).LocalDateTime)],
            Athens.BuildingQueue.InGameBuildingOrders.Items.Select(o => (o.ID, o.Building, o.UpgradeType, o.FinishedBy)));
        // Both orders carry TownId 5001, so Sparta's in-game queue stays empty.
        Assert.Empty(_game.Player.Towns.Lookup(5002).Value.BuildingQueue.InGameBuildingOrders.Items);
    }

    [Fact]
    public async Task Building_actions_send_their_request_and_report_whether_the_game_took_them()
    {
        await _game.UpdatePlayerTownsAsync();
        // A reply holding "success" counts as accepted.
        _page.Reply = _ => """{"json":{"success":"Order placed","notifications":[]}}""";

        Assert.True(await _game.UpgradeBuildingAsync(Athens, Athens.Buildings[BuildingType.Trade_Office], UpgradeType.Upgrade));
        // The enum name Trade_Office is sent lowercased as "trade_office", on the build action of
        // building_main.
        Assert.Equal(("building_main", "build", 5001, "trade_office"), (LastRequest.Controller, LastRequest.Action, LastRequest.TownId, (string?)LastRequest.Params["building_id"]));
        Assert.True(await _game.UpgradeBuildingAsync(Athens, Athens.Buildings[BuildingType.Hide], UpgradeType.Downgrade));
        // A downgrade uses the tear_down action with the same building id field.
        Assert.Equal(("tear_down", "hide"), (LastRequest.Action, (string?)LastRequest.Params["building_id"]));
        Assert.True(await _game.CompleteBuildingOrderForFreeAsync(Athens, new BuildingOrder { ID = 12 }));
        Assert.Equal(("complete_for_free", 5001, 12), (LastRequest.Action, LastRequest.TownId, (int)LastRequest.Params["order_id"]!));

        // An "error" reply yields false, not an exception.
        _page.Reply = _ => """{"json":{"error":"The building queue is full"}}""";
        Assert.False(await _game.UpgradeBuildingAsync(Athens, Athens.Buildings[BuildingType.Main], UpgradeType.Upgrade));
        // A reply with neither success nor error is malformed and throws JsonDataException. The
        // order here is a default BuildingOrder.
        _page.Reply = _ => """{"json":{}}""";
        await Assert.ThrowsAsync<JsonDataException>(() => _game.CompleteBuildingOrderForFreeAsync(Athens, new BuildingOrder()));
    }

    [Fact]
    public async Task Gold_battle_points_heroes_and_the_current_town_are_read_and_a_missing_model_reads_as_unknown()
    {
        await _game.UpdatePlayerTownsAsync();
        // The current-town script answers with town 5002.
        _page.Answer = script => script.Contains("getCurrentTown") ? "5002" : null;

        Assert.Equal(600, await _game.GetGoldAsync());
        Assert.Equal(["PlayerLedger"], LastRequest.Params["models"]!.ToObject<string[]>()!);
        // 500 att + 100 def - 200 used = 400. It is also stored on the player.
        Assert.Equal(400, await _game.GetAvailableBattlePointsAsync());
        Assert.Equal(400, _game.Player.AvailableBattlePoints);
        await _game.UpdateHeroesAsync();
        Assert.Equal(["PlayerHeroes"], LastRequest.Params["collections"]!.ToObject<string[]>()!);
        // The hero's home_town_id 5002 attaches it to Sparta only.
        Assert.Equal((HeroType.Orpheus, 5), (_game.Player.Towns.Lookup(5002).Value.Hero!.Type, _game.Player.Towns.Lookup(5002).Value.Hero!.Level));
        Assert.Null(Athens.Hero);
        Assert.Equal(5002, await _game.GetCurrentTownIdAsync());

        // With the models object empty, gold and battle points read as null instead of throwing.
        _page.Reply = _ => """{"json":{"models":{}}}""";
        Assert.Null(await _game.GetGoldAsync());
        Assert.Null(await _game.GetAvailableBattlePointsAsync());
    }

    [Fact]
    public async Task Culture_is_read_from_the_overview_or_town_by_town_and_a_refused_overview_throws()
    {
        await _game.UpdatePlayerTownsAsync();
        long finish = _inFiveMinutes;
        // The culture_overview action gets the account-wide reply. Any other request gets a
        // per-town reply that echoes the request's TownId, with one theater celebration and points
        // 41.
        _page.Reply = request => request.Action == "culture_overview" ? $$"""
            {"json":{"culture_level":4,"culture_points":40,"culture_points_next_level":48,
              "celebrations":[{"town_id":5001,"celebration_type":"party","finished_at":{{finish}}},{"town_id":5001,"celebration_type":"parade","finished_at":1}],
              "towns":[{"id":5001,"startable":["games","triumph"]},{"id":5002,"startable":[]}]} }
            """ : $$"""
            {"json":{"town_id":{{request.TownId}},"culture_level":4,"culture_points":41,"culture_points_next_level":48,
              "celebrations":[{"town_id":{{request.TownId}},"celebration_type":"theater","finished_at":{{finish}}}],"startable":["triumph"]} }
            """;

        CultureOverview overview = await _game.GetCultureOverviewAsync();
        Assert.Equal(("town_overviews", (int?)null), (LastRequest.Controller, LastRequest.TownId));
        Assert.Equal((4, 40, 48), (overview.CultureLevel, overview.CulturePoints, overview.CulturePointsForNextLevel));
        // The parade's finish time of 1 lies long in the past, so only the party remains running.
        Assert.Equal(new RunningCelebration(5001, CelebrationType.Party, DateTimeOffset.FromUnixTimeSeconds(finish).LocalDateTime), Assert.Single(overview.RunningCelebrations));
        Assert.Equal([CelebrationType.Games, CelebrationType.Triumph], overview.StartableCelebrations![5001]);
        Assert.Empty(overview.StartableCelebrations[5002]);

        CultureOverview state = await _game.GetCultureStateAsync();
        // The per-town state asks each town in turn, 5001 then 5002, from building_place.
        Assert.Equal([("building_place", "culture", (int?)5001), ("building_place", "culture", 5002)],
            _page.Requests.TakeLast(2).Select(r => (r.Controller, r.Action, r.TownId)));
        // Each town's reply adds its own running celebration, so the merged list holds one per
        // town.
        Assert.Equal([5001, 5002], state.RunningCelebrations.Select(c => c.TownId));
        Assert.Equal((41, true), (state.CulturePoints, state.StartableCelebrations![5002].SetEquals([CelebrationType.Triumph])));

        // Unlike building actions, a refused overview throws InvalidOperationException instead of
        // returning a failure value.
        _page.Reply = _ => """{"json":{"error":"The curator is not active"}}""";
        await Assert.ThrowsAsync<InvalidOperationException>(_game.GetCultureOverviewAsync);
    }

    [Fact]
    public async Task Celebration_starts_send_the_type_and_read_the_started_towns_and_battle_points()
    {
        await _game.UpdatePlayerTownsAsync();
        // The killpoints model travels as a JSON string inside param_str: 500 + 100 - 500 = 100
        // available.
        const string KILLPOINTS = """{"param_str":"{\"PlayerKillpoints\":{\"att\":500,\"def\":100,\"used\":500}}"}""";
        _page.Reply = _ => $$"""{"json":{"success":"Started","town_id":5001,"notifications":[{{KILLPOINTS}}]} }""";

        var one = await _game.StartCelebrationAsync(Athens, CelebrationType.Theater);
        Assert.Equal(("building_place", "start_celebration", 5001, "theater"), (LastRequest.Controller, LastRequest.Action, LastRequest.TownId, (string?)LastRequest.Params["celebration_type"]));
        // A single-town start takes town_id from the reply as the one started town and pushes the
        // battle points to the player.
        Assert.Equal((true, 5001, 100, 100), (one.Success, Assert.Single(one.StartedTownIds), one.AvailableBattlePoints, _game.Player.AvailableBattlePoints));

        // Starting in all towns reads started_town_ids instead of town_id.
        _page.Reply = _ => $$"""{"json":{"success":"Started","started_town_ids":[5001,5002],"notifications":[{{KILLPOINTS}}]} }""";
        var all = await _game.StartAllCelebrationsAsync(CelebrationType.Triumph);
        Assert.Equal(("town_overviews", "start_all_celebrations", (int?)null, "triumph"), (LastRequest.Controller, LastRequest.Action, LastRequest.TownId, (string?)LastRequest.Params["celebration_type"]));
        Assert.Equal([5001, 5002], all.StartedTownIds);

        // On an error the started list stays empty even though the reply still names town 5001.
        _page.Reply = _ => """{"json":{"error":"Not enough gold","town_id":5001}}""";
        var refused = await _game.StartCelebrationAsync(Athens, CelebrationType.Games);
        Assert.Equal((false, "Not enough gold", 0), (refused.Success, refused.Error, refused.StartedTownIds.Count));
    }

    [Fact]
    public async Task Villages_are_read_onto_the_players_islands_and_a_village_action_applies_what_the_game_sends_back()
    {
        await _game.UpdatePlayerTownsAsync();
        // Villages come from the FarmTowns and FarmTownPlayerRelations collections, requested
        // together.
        await _game.UpdateVillagesAsync();

        Assert.Equal(["FarmTowns", "FarmTownPlayerRelations"], LastRequest.Params["collections"]!.ToObject<string[]>()!);
        Assert.Equal([1, 2], _game.Player.Villages.Keys.Order());
        Village village = _game.Player.Villages.Lookup(1).Value;
        // Village 1 is matched to relation 77 through farm_town_id. Status 0 makes it locked, and
        // its upgrade cost is 50.
        Assert.Equal((1, "Olynthos", 101, Resource.Wood, 77, true, 50), (village.ID, village.Name, village.Island.ID, village.Offer, village.RelationID, village.IsLocked, village.NextUpgradeCost));
        Assert.Equal(1, _game.Player.UnlockedVillagesCount);

        // The unlock reply carries two notifications: the updated relation (status 1, stage 1,
        // cost 100) and killpoints with 250 used, leaving 500 + 100 - 250 = 350.
        _page.Reply = _ => """
            {"json":{"success":"unlock done","notifications":[
              {"param_str":"{\"FarmTownPlayerRelation\":{\"id\":77,\"farm_town_id\":1,\"relation_status\":1,\"expansion_stage\":1,\"upgrade_cost\":100}}"},
              {"param_str":"{\"PlayerKillpoints\":{\"att\":500,\"def\":100,\"used\":250}}"}]}}
            """;
        var unlocked = await _game.UnlockVillageAsync(village, Athens);

        // Village actions go through frontend_bridge execute for the town doing the action. The
        // target model is addressed by the relation id, not the village id.
        Assert.Equal(("frontend_bridge", "execute", 5001), (LastRequest.Controller, LastRequest.Action, LastRequest.TownId));
        Assert.Equal(("FarmTownPlayerRelation/77", "unlock"), ((string?)LastRequest.Params["model_url"], (string?)LastRequest.Params["action_name"]));
        Assert.Equal((true, 350, 350), (unlocked.Success, unlocked.AvailableBattlePoints, _game.Player.AvailableBattlePoints));
        // The same Village object is updated in place from the notification.
        Assert.Equal((true, 1, 100), (village.Owned, village.ExpansionStage, village.NextUpgradeCost));

        _page.Reply = _ => """{"json":{"error":"Not enough battle points"}}""";
        // An upgrade sends action_name "upgrade", and the game's error text is passed back in the
        // result.
        var refused = await _game.UpgradeVillageAsync(village, Athens);
        Assert.Equal(("upgrade", "Not enough battle points"), ((string?)LastRequest.Params["action_name"], refused.Error));
    }

    [Fact]
    public async Task Reload_reloads_the_page_waits_for_the_towns_and_injects_the_enabled_scripts_again()
    {
        // Each run gets its own database file, named with a fresh Guid.
        using var database = TestEnvironment.CreateDbContext(Path.Combine(TestEnvironment.Root, $"gd-{Guid.NewGuid():N}.db"));
        var databaseManager = new DatabaseManager(_logger, database, _game.Player);
        await databaseManager.InitializeAsync();
        var scripts = new ScriptManager(_logger, databaseManager, _page, new GameStateManager(), new ConfigurationManager(_logger));
        // The script is added as enabled, so a reload must inject it again.
        await scripts.AddScriptAndInjectAsync("marker", "", "window.marker = 1;", true);
        var game = new GameDataManager(_logger, _page, scripts, _game.Player);
        // Clears the calls made while adding the script, so only the reload's calls are compared.
        _page.Calls.Clear();

        await game.ReloadGameAsync();

        // A reload first reloads the page, then waits for the towns, and only then runs each
        // enabled script.
        Assert.Equal(["reload", "towns", "run window.marker = 1;"], _page.Calls);
        await scripts.DeleteScriptAsync(scripts.CustomScripts.Items.Single());
    }
}
