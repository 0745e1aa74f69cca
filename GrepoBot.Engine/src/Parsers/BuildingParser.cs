using GrepoBot.Models.DTOs;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Newtonsoft.Json.Linq;

namespace GrepoBot.Engine.Parsers;

/// <summary>
/// Reads a town's buildings and the in-game building orders as the game page holds them.
/// </summary>
public static class BuildingParser
{
    /// <summary>
    /// Reads the attributes of a town's BuildingBuildData model. Buildings the enum does not know
    /// are left out; times are seconds.
    /// </summary>
    public static TownBuildingData ParseBuildingData(string json)
    {
        var root = GameJson.Parse(json);
        var buildings = new Dictionary<BuildingType, BuildingState>();

        foreach (var building in (GameJson.RequireToken(root, "building_data") as JObject)?.Properties() ?? [])
        {
            if (ReadType(building.Name) is not { } type)
            {
                continue;
            }

            var data = building.Value;
            buildings[type] = new BuildingState
            {
                Level = GameJson.Require<int>(data, "level"),
                CanUpgrade = data.Value<bool>("can_upgrade"),
                CanTearDown = data.Value<bool>("can_tear_down"),
                EnoughResources = data.Value<bool>("enough_resources"),
                EnoughStorage = data.Value<bool>("enough_storage"),
                HasMaxLevel = data.Value<bool>("has_max_level"),
                IsSpecial = data.Value<bool>("special"),
                PopulationForNextLevel = data.Value<int>("pop"),
                PopulationFreeOnTearDown = data.Value<int>("pop_tear_down"),
                BuildingTime = TimeSpan.FromSeconds(data.Value<int>("build_time")),
                TearDownTime = TimeSpan.FromSeconds(data.Value<int>("tear_down_time")),
                ResourcesNeeded = Enum.GetValues<Resource>()
                    .ToDictionary(resource => resource, resource => data["resources_for"]?.Value<int>(resource.ToString().ToLower()) ?? 0),
                // An empty list stands for no missing dependencies.
                MissingDependencies = ((data["missing_dependencies"] as JObject)?.Properties() ?? [])
                    .Where(dependency => ReadType(dependency.Name) is not null)
                    .ToDictionary(dependency => ReadType(dependency.Name)!.Value, dependency => dependency.Value.Value<int>()),
            };
        }

        return new TownBuildingData(GameJson.Require<int>(root, "id"), root.Value<bool>("is_building_order_queue_full"), buildings);
    }

    /// <summary>
    /// Reads the orders the GetBuildingOrders script lists, in queue order. Orders of buildings
    /// the enum does not know are left out.
    /// </summary>
    public static List<BuildingOrder> ParseBuildingOrders(string json) =>
        GameJson.ParseArray(json)
            .Where(order => ReadType(order.Value<string>("Building")) is not null)
            .Select(order => new BuildingOrder
            {
                ID = GameJson.Require<int>(order, "Id"),
                TownId = GameJson.Require<int>(order, "TownId"),
                Building = ReadType(order.Value<string>("Building"))!.Value,
                FinishedBy = GameJson.FromUnixTime(GameJson.Require<long>(order, "ToBeCompletedAt")),
                UpgradeType = order.Value<bool>("TearDown") ? UpgradeType.Downgrade : UpgradeType.Upgrade,
            })
            .ToList();

    private static BuildingType? ReadType(string? name) => Enum.TryParse(name, true, out BuildingType type) ? type : null;
}
