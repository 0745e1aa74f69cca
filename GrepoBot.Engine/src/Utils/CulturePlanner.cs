/*
 * Decides, for every town and every celebration type, whether a celebration is running, disabled,
 * blocked, unaffordable or can be planned now. Battle points and gold, reduced by the configured
 * reserves, form one budget that is shared and drawn down across towns in planning order, so
 * earlier towns get first claim. Resources are tracked per town on a copy, so the town itself
 * isn't changed. When Orpheus focus is set, the town of the first uninjured Orpheus hero is
 * planned first, and the other towns follow by name.
 */
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using GrepoBot.Models.Extensions;

namespace GrepoBot.Engine.Utils;

public static class CulturePlanner
{
    /// <summary>
    /// The Academy level that parties and games require.
    /// </summary>
    public const int ACADEMY_LEVEL = 30;
    /// <summary>
    /// Battle points spent per triumph.
    /// </summary>
    public const int TRIUMPH_BATTLE_POINTS = 300;
    /// <summary>
    /// Gold spent per games.
    /// </summary>
    public const int GAMES_GOLD = 50;

    /// <summary>
    /// Resource cost of a party, deducted from the town's working copy of resources.
    /// </summary>
    public static readonly IReadOnlyDictionary<Resource, int> PartyResources = new Dictionary<Resource, int>
    {
        [Resource.Wood] = 15_000,
        [Resource.Stone] = 18_000,
        [Resource.Iron] = 15_000
    };

    public static readonly IReadOnlyDictionary<Resource, int> TheaterResources = new Dictionary<Resource, int>
    {
        [Resource.Wood] = 10_000,
        [Resource.Stone] = 12_000,
        [Resource.Iron] = 10_000
    };

    /// <summary>
    /// Unknown battle points or gold give a budget of zero. A reserve larger than the stock gives a
    /// negative budget, which makes every spend fail. The plan reports the raw amounts, not the
    /// reserve-reduced ones.
    /// </summary>
    public static CulturePlan CreatePlan(IEnumerable<Town> towns, CultureOverview overview, CultureConfiguration config, int? battlePoints, int? gold)
    {
        var townList = towns.ToList();
        var orpheusTownId = FindOrpheusTown(townList)?.ID;
        var budget = new Budget(battlePoints is null ? 0 : battlePoints.Value - config.BattlePointsReserve, gold is null ? 0 : gold.Value - config.GoldReserve);
        var townPlans = OrderTowns(townList, orpheusTownId, config.OrpheusFocus)
            .Select(town => PlanTown(town, town.ID == orpheusTownId, overview, config, budget))
            .ToList();
        
        return new CulturePlan
        {
            Overview = overview,
            AvailableBattlePoints = battlePoints,
            AvailableGold = gold,
            OrpheusTownId = orpheusTownId,
            Towns = townPlans
        };
    }

    public static Town? FindOrpheusTown(IEnumerable<Town> towns) =>
        towns.FirstOrDefault(t => t.Hero is { Type: HeroType.Orpheus, IsInjured: false });

    /// <summary>
    /// OrderBy with a constant key keeps the input order, so both branches can share the same
    /// ThenBy by name. Sorting the bool descending puts the Orpheus town first.
    /// </summary>
    private static IEnumerable<Town> OrderTowns(IEnumerable<Town> towns, int? orpheusTownId, OrpheusFocus focus) =>
        (focus == OrpheusFocus.None
                ? towns.OrderBy(_ => 0)
                : towns.OrderByDescending(t => t.ID == orpheusTownId))
            .ThenBy(t => t.Name, StringComparer.CurrentCulture);

    private static TownCulturePlan PlanTown(Town town, bool hasOrpheus, CultureOverview overview, CultureConfiguration config, Budget budget)
    {
        // Celebrations in one town draw from this single copy. For example, with 20,000 stone,
        // planning a party first leaves 2,000, so a theater (12,000) then fails.
        var resources = new Dictionary<Resource, int>(town.Resources);
        var slots = Enum.GetValues<CelebrationType>()
            .Select(type => PlanSlot(town, type, hasOrpheus, overview, config, budget, resources))
            .ToList();
        
        return new TownCulturePlan(town, hasOrpheus, slots);
    }

    /// <summary>
    /// Checks run in order: a running celebration is reported even when its type is disabled, and
    /// resources or budget are spent only after every other check passes.
    /// </summary>
    private static CelebrationSlot PlanSlot(Town town, CelebrationType type, bool hasOrpheus, CultureOverview overview, CultureConfiguration config, Budget budget, Dictionary<Resource, int> resources)
    {
        if (overview.GetFinishedAt(town.ID, type) is { } finishedAt)
            return new CelebrationSlot(town, type, CelebrationSlotStatus.Running, finishedAt);

        if (!config.IsEnabled(type))
            return new CelebrationSlot(town, type);
        
        if (config.OrpheusFocus == OrpheusFocus.Required && !hasOrpheus)
            return new CelebrationSlot(town, type, CelebrationSlotStatus.MissingOrpheus);

        if (!overview.IsStartableByGame(town.ID, type) || !MeetsBuildingRequirement(town, type))
            return new CelebrationSlot(town, type, CelebrationSlotStatus.NotStartable);

        // A resource shortfall reports NotStartable, while a battle-point or gold shortfall
        // reports InsufficientBudget.
        CelebrationSlotStatus status = type switch
        {
            CelebrationType.Party => TrySpendResources(resources, PartyResources),
            CelebrationType.Theater => TrySpendResources(resources, TheaterResources),
            CelebrationType.Triumph => budget.TrySpendBattlePoints(TRIUMPH_BATTLE_POINTS),
            CelebrationType.Games => budget.TrySpendGold(GAMES_GOLD),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
        
        return new CelebrationSlot(town, type, status);
    }

    /// <summary>
    /// Parties and games need Academy 30, a theater needs any Theater level, and triumphs need no
    /// building.
    /// </summary>
    private static bool MeetsBuildingRequirement(Town town, CelebrationType type) => type switch
    {
        CelebrationType.Party or CelebrationType.Games => GetBuildingLevel(town, BuildingType.Academy) >= ACADEMY_LEVEL,
        CelebrationType.Theater => GetBuildingLevel(town, BuildingType.Theater) >= 1,
        _ => true
    };

    /// <summary>
    /// A missing building counts as level 0.
    /// </summary>
    private static int GetBuildingLevel(Town town, BuildingType buildingType) =>
        town.Buildings.TryGetValue(buildingType, out var building) ? building.Level : 0;

    /// <summary>
    /// Affordability is checked for the whole cost before anything is deducted, so a failed attempt
    /// leaves the pool unchanged.
    /// </summary>
    private static CelebrationSlotStatus TrySpendResources(Dictionary<Resource, int> available, IReadOnlyDictionary<Resource, int> cost)
    {
        if (!available.CanAfford(cost.ToDictionary()))
            return CelebrationSlotStatus.NotStartable;
        
        foreach (var (resource, amount) in cost)
            available[resource] -= amount;
        
        return CelebrationSlotStatus.Planned;
    }

    /// <summary>
    /// The primary-constructor parameters serve as mutable balances. Passing them by ref makes each
    /// deduction persist for later calls on the same shared instance.
    /// </summary>
    private sealed class Budget(int battlePoints, int gold)
    {
        public CelebrationSlotStatus TrySpendBattlePoints(int amount) => TrySpend(ref battlePoints, amount);
        public CelebrationSlotStatus TrySpendGold(int amount) => TrySpend(ref gold, amount);

        private static CelebrationSlotStatus TrySpend(ref int available, int amount)
        {
            // For example, with 650 battle points two triumphs are planned, and the third finds 50
            // left and fails.
            if (available < amount)
                return CelebrationSlotStatus.InsufficientBudget;
            
            available -= amount;
            return CelebrationSlotStatus.Planned;
        }
    }
}
