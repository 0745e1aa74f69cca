/*
 * Tests BuildingTemplate. Its level dictionary is filled out to every building type and clamped to
 * each building's range, and setters leave a previously read dictionary unchanged. Clone and
 * CopyFrom copy the levels instead of sharing them. NormalizeName trims, falls back to the
 * localized default and shortens long names.
 */
using GrepoBot.Lang;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Xunit;

namespace GrepoBot.Tests.Models;

public class BuildingTemplateTests
{
    [Fact]
    public void Levels_are_kept_for_every_building_and_clamped_to_its_range()
    {
        // 99 is above Main's maximum and is clamped to it; -4 is below the range and reads as
        // NotSetLevel.
        var template = new BuildingTemplate
        {
            BuildingLevels = new Dictionary<BuildingType, int> { [BuildingType.Main] = 99, [BuildingType.Farm] = -4 }
        };

        // Every BuildingType gets an entry, not only the two given.
        Assert.Equal(Enum.GetValues<BuildingType>().Length, template.BuildingLevels.Count);
        Assert.Equal(Building.MaxLevels[BuildingType.Main], template.GetBuildingLevel(BuildingType.Main));
        Assert.Equal(BuildingTemplate.NotSetLevel, template.GetBuildingLevel(BuildingType.Farm));

        // Keeps the dictionary as read now; the setters below must not change it.
        var before = template.BuildingLevels;
        template.SetBuildingLevel(BuildingType.Wall, 12);
        template.SetBuildingToMax(BuildingType.Hide);

        Assert.Equal(12, template.GetBuildingLevel(BuildingType.Wall));
        Assert.Equal(Building.MaxLevels[BuildingType.Hide], template.GetBuildingLevel(BuildingType.Hide));
        // Main, Wall and Hide are set; Farm, clamped to NotSetLevel, doesn't count.
        Assert.Equal(3, template.ConfiguredBuildingsCount);
        Assert.Equal(BuildingTemplate.NotSetLevel, before[BuildingType.Wall]);
    }

    [Fact]
    public void Clone_and_CopyFrom_carry_name_and_levels()
    {
        var source = new BuildingTemplate { ID = 7, Name = "Farms" };
        source.SetBuildingLevel(BuildingType.Farm, 30);

        var clone = source.Clone();
        var target = new BuildingTemplate();
        target.CopyFrom(source);
        // Changing the source afterwards leaves both copies at 30.
        source.SetBuildingLevel(BuildingType.Farm, 10);

        Assert.Equal((7, "Farms", 30), (clone.ID, clone.Name, clone.GetBuildingLevel(BuildingType.Farm)));
        Assert.Equal(("Farms", 30), (target.Name, target.GetBuildingLevel(BuildingType.Farm)));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("   ", null)]
    [InlineData("  Main town  ", "Main town")]
    public void NormalizeName_trims_and_falls_back_to_the_default(string? name, string? expected)
    {
        Assert.Equal(expected ?? Resources.Default_BuildingTemplate_Name, BuildingTemplate.NormalizeName(name));
    }

    [Fact]
    public void NormalizeName_cuts_long_names_to_the_limit()
    {
        // 122 characters in all; the expected result keeps only the leading 99 letters, with
        // nothing from the space onward.
        var name = new string('a', 99) + " b" + new string('c', 20);

        Assert.Equal(new string('a', 99), BuildingTemplate.NormalizeName(name));
    }
}
