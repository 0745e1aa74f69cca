/*
 * Drives GameDataManager's farming requests through FakePage. FakePage parses each request the
 * page would fetch and answers with canned JSON chosen by its action. The test checks the town
 * ids, option, town and model URL sent with each request. It also checks the resources, storage,
 * population, researches, ownership and loot times applied from the answers. The last step
 * switches every reply to an error, to show that a refused claim changes nothing.
 */
using DynamicData;
using GrepoBot.Engine.Logging;
using GrepoBot.Engine.Managers;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Tests.Engine;
using GrepoBot.Tests.GameData;
using Xunit;

namespace GrepoBot.Tests.Farming;

/// <summary>
/// GameDataManager's farming requests against a page that answers as the game would.
/// </summary>
public class FarmingRequestsTests : IDisposable
{
    /// <summary>
    /// The loot time lies ten minutes ahead in Unix seconds and is static, so the replies and the
    /// expected local time agree.
    /// </summary>
    private static readonly long _lootAt = DateTimeOffset.Now.AddMinutes(10).ToUnixTimeSeconds();

    private readonly Logger _logger = TestEnvironment.CreateLogger();

    public void Dispose() => _logger.Dispose();

    [Fact]
    public async Task Farming_requests_send_the_towns_and_option_and_apply_what_the_game_answers()
    {
        var page = new FakePage
        {
            Reply = request => request.Action switch
            {
                "index" => """{"json":{"towns":[{"id":5001,"resources":{"wood":1,"stone":2,"iron":3},"storage_volume":900,"free_population":8}]}}""",
                "get_farm_towns_from_multiple_towns" => """{"json":{"towns_data":{"5001":{"loads_data":{"300":15,"1200":40,"5400":100,"14400":160}}}}}""",
                "claim_loads_multiple" => """
                    {"json":{"success":"Looted","towns":[{"id":5001,"wood":41,"stone":42,"iron":43,"storage_volume":1000,"free_population":9,
                      "booty_researched":true,"diplomacy_researched":false,"pottery_researched":false,"plow_researched":false}]}}
                    """,
                "get_farm_towns_for_town" => $$$"""{"json":{"farm_town_list":[{"loot":{{{_lootAt}}}},{"loot":1}],"claim_resource_values":[15,40,100,160]}}""",
                _ => $$$"""
                    {"json":{"success":"claim done","notifications":[{"param_str":"{\"FarmTownPlayerRelation\":{\"id\":77,\"farm_town_id\":1,\"relation_status\":1,\"lootable_at\":{{{_lootAt}}}}}"}]}}
                    """,
            }
        };
        var game = new GameDataManager(_logger, page, null!, new Player { CsrfToken = "token" });
        var athens = new Town { ID = 5001 };
        var village = new Village { ID = 1, RelationID = 77 };
        game.Player.Towns.AddOrUpdate(athens);
        game.Player.Villages.AddOrUpdate(village);
        // It is converted to local time for comparison with LootAvailableAt.
        DateTime lootAt = DateTimeOffset.FromUnixTimeSeconds(_lootAt).LocalDateTime;

        await game.UpdateFarmingOverviewAsync();
        // The index reply sets iron to 3, storage to 900 and free population to 8.
        Assert.Equal((3, 900, 8), (athens.GetResource(Resource.Iron), athens.Storage, athens.AvailablePopulation));

        // Option 2 picks the second of the four loads, 15, 40, 100 and 160, which is 40.
        Assert.Equal(40, (await game.GetFarmingLoadsAsync([athens], 2))[5001]);
        Assert.True(await game.ClaimFarmingLoadsAsync([athens], 2));
        Assert.Equal([5001], page.Requests[^1].Params["town_ids"]!.ToObject<int[]>()!);
        Assert.Equal(2, (int)page.Requests[^1].Params["option"]!);
        // The claim reply updates iron to 43 and storage to 1000, and booty_researched marks
        // LootCaverns as researched.
        Assert.Equal((43, 1000, true), (athens.GetResource(Resource.Iron), athens.Storage, athens.Researches[Research.LootCaverns]));

        // Option 3 picks the third claim value, 100. The expected next loot is _lootAt, not the
        // other farm town's value of 1.
        Assert.Equal((100, lootAt), await game.GetTownFarmVillagesAsync(athens, 3));
        // The per-town request carries the town's id as town_id.
        Assert.Equal(5001, page.Requests[^1].TownId);

        Assert.True((await game.ClaimVillageAsync(village, athens, 4)).Success);
        GameRequest claim = page.Requests[^1];
        // A village claim goes through the "execute" action with the model URL built from the
        // village's RelationID, 77, and the option among its arguments.
        Assert.Equal(("execute", "FarmTownPlayerRelation/77", "claim", 4, 5001),
            (claim.Action, (string?)claim.Params["model_url"], (string?)claim.Params["action_name"], (int)claim.Params["arguments"]!["option"]!, claim.TownId));
        // The notification inside the claim reply is expected to mark the village owned and to set
        // its loot time.
        Assert.Equal((true, lootAt), (village.Owned, village.LootAvailableAt));

        // A claim the game refuses (no village ready) changes nothing.
        page.Reply = _ => """{"json":{"error":"No village is ready to be looted"}}""";
        Assert.False(await game.ClaimFarmingLoadsAsync([athens], 2));
        // Iron stays at 43 from the earlier claim.
        Assert.Equal(43, athens.GetResource(Resource.Iron));
    }
}
