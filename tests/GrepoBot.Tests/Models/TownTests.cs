/*
 * Tests a town's resource stock. It covers the storage-full checks that decide whether farming is
 * skipped, spending and hiding silver, merging a partial state update, and island equality. Every
 * town is built through one helper that sets storage before loading resources.
 */
using GrepoBot.Models.Configurations;
using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Xunit;

namespace GrepoBot.Tests.Models;

public class TownTests
{
    /// <summary>
    /// Storage is set before the resources are loaded, and it defaults to 1000, which the
    /// full-storage thresholds in the theory below rely on.
    /// </summary>
    private static Town CreateTown(int wood, int stone, int iron, int storage = 1000)
    {
        var town = new Town { Storage = storage };
        town.UpdateResources(wood, stone, iron);
        return town;
    }

    /// <summary>
    /// With storage 1000, 990 counts as full and 989 does not. For example, the row 500, 989, 500
    /// with only the stone flag set is not skipped. The row 990, 990, 500 with only the all-full
    /// flag set is not skipped either, because iron is below the threshold.
    /// </summary>
    [Theory]
    [InlineData(990, 990, 990, true, false, true)]
    [InlineData(990, 990, 500, true, false, false)]
    [InlineData(500, 990, 500, false, true, true)]
    [InlineData(990, 500, 500, false, false, false)]
    [InlineData(500, 989, 500, false, true, false)]
    public void ShouldSkipFarming_follows_the_full_storage_flags(int wood, int stone, int iron, bool allFull, bool stoneFull, bool expected)
    {
        var config = new FarmingConfiguration { SkipFarmAllFull = allFull, SkipFarmStoneFull = stoneFull };

        Assert.Equal(expected, CreateTown(wood, stone, iron).ShouldSkipFarming(config));
    }

    [Fact]
    public void Spending_and_hiding_change_the_stock()
    {
        var town = CreateTown(500, 400, 300);

        // Only the listed resources are reduced. Stone has no entry, so it stays at 400.
        town.SpendResources(new Dictionary<Resource, int> { [Resource.Wood] = 200, [Resource.Iron] = 50 });
        town.StoreSilverInHide(100);

        Assert.Equal((300, 400, 150), (town.GetResource(Resource.Wood), town.GetResource(Resource.Stone), town.GetResource(Resource.Iron)));
        Assert.Equal(100, town.EspionageStorage);
        // The display shows the current amount over storage, with 1000 shortened to 1k.
        Assert.Equal("300/1k", town.WoodDisplay);
    }

    [Fact]
    public void ApplyState_keeps_unknown_values_and_merges_researches()
    {
        var town = CreateTown(1, 2, 3, storage: 5000);
        town.Researches[Research.LootCaverns] = true;

        // The update gives no storage, so the earlier 5000 must survive. The new research is added
        // alongside LootCaverns rather than replacing it.
        town.ApplyState(new TownStateUpdate(1, 10, 20, 30)
        {
            Researches = new Dictionary<Research, bool> { [Research.TradeAgreement] = true },
            AvailablePopulation = 42
        });

        Assert.Equal((5000, 42, 30), (town.Storage, town.AvailablePopulation, town.GetResource(Resource.Iron)));
        Assert.True(town.Researches[Research.LootCaverns] && town.Researches[Research.TradeAgreement]);
    }

    [Fact]
    public void Islands_with_the_same_id_and_place_are_one_island()
    {
        var player = new Player();
        // Every argument except the x coordinate is fixed, so the islands differ only in place.
        Island Create(int x) => new(player, 12, x, 450, 1, 1, false, Resource.Wood, Resource.Iron, "");

        // The two islands at x 300 are equal and collapse into one set entry, while the one at 301
        // stays separate.
        var islands = new HashSet<Island> { Create(300), Create(300), Create(301) };

        Assert.Equal(2, islands.Count);
    }
}
