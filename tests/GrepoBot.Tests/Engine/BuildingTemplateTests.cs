/*
 * Checks BuildingTemplateSerializer's JSON round trip and its rejection of foreign, unknown and
 * oversized input. It also checks BuildingTemplatePlanner's level arithmetic over queued orders.
 * Serializer tests use MemoryStreams, and planner tests pass building dictionaries and order
 * arrays straight to static methods.
 */
using System.Text;
using GrepoBot.Engine.Exceptions;
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Xunit;

namespace GrepoBot.Tests.Engine;

public class BuildingTemplateTests
{
    [Fact]
    public async Task Export_and_import_keep_name_and_set_levels()
    {
        var template = new BuildingTemplate { Name = "Offensive", BuildingLevels = new Dictionary<BuildingType, int> { [BuildingType.Main] = 25, [BuildingType.Farm] = 40 } };
        using var file = new MemoryStream();

        await BuildingTemplateSerializer.WriteAsync(template, file);
        // WriteAsync leaves the stream at its end, so the position is reset before ReadAsync;
        // ToArray reads the whole buffer whatever the position.
        file.Position = 0;
        string json = Encoding.UTF8.GetString(file.ToArray());
        BuildingTemplate imported = await BuildingTemplateSerializer.ReadAsync(file);

        // The written JSON carries the format marker, and buildings without a level in the
        // template, such as Wall, are left out.
        Assert.Contains("\"format\": \"grepobot.building-template\"", json);
        Assert.DoesNotContain("\"Wall\"", json);
        Assert.Equal("Offensive", imported.Name);
        Assert.Equal(template.BuildingLevels, imported.BuildingLevels);
    }

    /// <summary>
    /// The five cases are: not JSON, another format name, format version 2, an unknown building
    /// name and a numeric building key; each must end in TemplateFormatException.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{ "format": "other", "formatVersion": 1, "name": "x", "buildings": {} }""")]
    [InlineData("""{ "format": "grepobot.building-template", "formatVersion": 2, "name": "x", "buildings": {} }""")]
    [InlineData("""{ "format": "grepobot.building-template", "formatVersion": 1, "name": "x", "buildings": { "Castle": 3 } }""")]
    [InlineData("""{ "format": "grepobot.building-template", "formatVersion": 1, "name": "x", "buildings": { "1": 3 } }""")]
    public async Task Import_rejects_foreign_or_unknown_content(string json)
    {
        using var file = new MemoryStream(Encoding.UTF8.GetBytes(json));

        await Assert.ThrowsAsync<TemplateFormatException>(() => BuildingTemplateSerializer.ReadAsync(file));
    }

    [Fact]
    public async Task Import_rejects_a_file_over_64_KiB()
    {
        // 64 * 1024 + 1 = 65,537 zero bytes, one byte over the limit, rejected whatever the
        // content.
        using var file = new MemoryStream(new byte[64 * 1024 + 1]);

        await Assert.ThrowsAsync<TemplateFormatException>(() => BuildingTemplateSerializer.ReadAsync(file));
    }

    [Fact]
    public void Planner_counts_queued_upgrades_and_downgrades()
    {
        var main = new Building(BuildingType.Main) { Level = 5 };
        BuildingOrder[] orders =
        [
            new() { Building = BuildingType.Main, UpgradeType = UpgradeType.Upgrade },
            new() { Building = BuildingType.Main, UpgradeType = UpgradeType.Upgrade },
            new() { Building = BuildingType.Main, UpgradeType = UpgradeType.Downgrade },
            new() { Building = BuildingType.Farm, UpgradeType = UpgradeType.Upgrade },
        ];

        // 5 + 2 upgrades - 1 downgrade = 6; the Farm order does not count toward Main.
        Assert.Equal(6, BuildingTemplatePlanner.GetEffectiveLevel(main, orders));
    }

    [Fact]
    public void Planner_builds_up_below_target_and_tears_down_only_once_all_targets_are_reached()
    {
        var buildings = new Dictionary<BuildingType, Building>
        {
            [BuildingType.Main] = new(BuildingType.Main) { Level = 10 },
            [BuildingType.Temple] = new(BuildingType.Temple) { Level = 8 },
            [BuildingType.Wall] = new(BuildingType.Wall) { Level = 7 },
        };
        // Main at 10 is below its target of 11 and Temple at 8 is above its target of 6.
        var template = new Dictionary<BuildingType, int> { [BuildingType.Main] = 11, [BuildingType.Temple] = 6, [BuildingType.Wall] = 0 };
        BuildingOrder[] upgradeQueued = [new() { Building = BuildingType.Main, UpgradeType = UpgradeType.Upgrade }];

        Assert.Equal(new[] { BuildingType.Main }, BuildingTemplatePlanner.GetBuildUpCandidates(template, buildings, []));
        // A queued upgrade lifts Main's effective level to 11, so it is no longer a build-up
        // candidate.
        Assert.Empty(BuildingTemplatePlanner.GetBuildUpCandidates(template, buildings, upgradeQueued));
        // Main still stands at 10, so the build-up is not finished and nothing is torn down yet.
        Assert.Empty(BuildingTemplatePlanner.GetTearDownCandidates(template, buildings, upgradeQueued));

        buildings[BuildingType.Main].Level = 11;
        BuildingOrder[] oneDowngrade = [new() { Building = BuildingType.Temple, UpgradeType = UpgradeType.Downgrade }];
        BuildingOrder[] twoDowngrades = [.. oneDowngrade, new() { Building = BuildingType.Temple, UpgradeType = UpgradeType.Downgrade }];

        // Temple at 8 with one queued downgrade is effectively 7, still above 6, so it remains a
        // tear-down candidate.
        Assert.Equal(new[] { BuildingType.Temple }, BuildingTemplatePlanner.GetTearDownCandidates(template, buildings, oneDowngrade));
        // A second downgrade brings Temple to 6, so no tear-down is left.
        Assert.Empty(BuildingTemplatePlanner.GetTearDownCandidates(template, buildings, twoDowngrades));
    }
}
