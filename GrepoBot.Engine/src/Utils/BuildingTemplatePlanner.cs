/*
 * Compares a building template's target levels with a town's buildings to decide what to upgrade
 * or demolish. The effective level adds the in-game orders already queued to the current level, so
 * a building queued to reach its target isn't picked again. Tear-down candidates appear only once
 * build-up is finished, which is judged on actual levels without queued orders. Buildings absent
 * from the dictionary are skipped everywhere.
 */
using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;

namespace GrepoBot.Engine.Utils;

public static class BuildingTemplatePlanner
{
    /// <summary>
    /// Orders are matched by building name, and each one counts +1 unless it is a downgrade, which
    /// counts −1. For example, level 10 with two upgrades and one downgrade queued gives 11.
    /// </summary>
    public static int GetEffectiveLevel(Building building, IEnumerable<BuildingOrder> inGameOrders)
    {
        var changes = inGameOrders
            .Where(x => x.Building == building.Name)
            .Sum(x => x.UpgradeType == UpgradeType.Downgrade ? -1 : 1);

        return building.Level + changes;
    }

    public static IReadOnlyList<BuildingType> GetBuildUpCandidates(
        IReadOnlyDictionary<BuildingType, int> templateLevels,
        IReadOnlyDictionary<BuildingType, Building> buildings,
        IReadOnlyCollection<BuildingOrder> inGameOrders)
    {
        var candidates = new List<BuildingType>();
        
        foreach (var (buildingType, targetLevel) in templateLevels)
        {
            if (!buildings.TryGetValue(buildingType, out var building))
                continue;
            
            if (building.Level < 0)
                continue;

            // A building is a candidate only while its queued orders still leave it below the
            // target. Results follow the template dictionary's enumeration order.
            if (GetEffectiveLevel(building, inGameOrders) < targetLevel)
                candidates.Add(buildingType);
        }

        return candidates;
    }

    /// <summary>
    /// Uses the raw level and ignores queued orders, so finished means the targets are actually
    /// reached. Not-set targets, missing buildings and negative levels never block it, and an empty
    /// template counts as finished.
    /// </summary>
    public static bool IsBuildUpFinished(
        IReadOnlyDictionary<BuildingType, int> templateLevels,
        IReadOnlyDictionary<BuildingType, Building> buildings)
    {
        foreach (var (buildingType, targetLevel) in templateLevels)
        {
            if (targetLevel == BuildingTemplate.NotSetLevel ||
                !buildings.TryGetValue(buildingType, out var building) ||
                building.Level < 0)
                continue;

            if (building.Level < targetLevel)
                return false;
        }

        return true;
    }

    public static IReadOnlyList<BuildingType> GetTearDownCandidates(
        IReadOnlyDictionary<BuildingType, int> templateLevels,
        IReadOnlyDictionary<BuildingType, Building> buildings,
        IReadOnlyCollection<BuildingOrder> inGameOrders)
    {
        // Demolition is held back entirely until every set target is reached.
        if (!IsBuildUpFinished(templateLevels, buildings))
            return [];

        var candidates = new List<BuildingType>();
        foreach (var (buildingType, targetLevel) in templateLevels)
        {
            // Level 0 or below is skipped because there is nothing to demolish.
            if (targetLevel == BuildingTemplate.NotSetLevel || !buildings.TryGetValue(buildingType, out var building) || building.Level <= 0)
                continue;

            // For example, level 12 with target 10 and one downgrade queued gives an effective 11,
            // so the building stays a candidate.
            if (GetEffectiveLevel(building, inGameOrders) > targetLevel)
                candidates.Add(buildingType);
        }

        return candidates;
    }
}
