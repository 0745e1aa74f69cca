/*
 * Exercises CulturePlanner.CreatePlan, a static method that turns towns, a CultureOverview, a
 * CultureConfiguration and optional battle points and gold into a CulturePlan of per-town slot
 * statuses. CreateTown gives all three resources the same amount and sets the academy and theater
 * levels. StatusOf picks one slot's status out of a plan. The tests cover resources shared between
 * a town's celebrations, shared budgets spent down to their reserves, and the Orpheus town's place
 * in the order and its requirement.
 */
using GrepoBot.Engine.Utils;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Configurations;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Xunit;

namespace GrepoBot.Tests.Engine;

public class CulturePlannerTests
{
    private static Town CreateTown(int id, string name, int wood = 0, int academy = 0, int theater = 0, Hero? hero = null)
    {
        var town = new Town { ID = id, Name = name, Hero = hero };
        // One amount fills all three resources, so one number decides what a town can pay.
        town.Resources[Resource.Wood] = wood;
        town.Resources[Resource.Stone] = wood;
        town.Resources[Resource.Iron] = wood;
        town.Buildings[BuildingType.Academy].Level = academy;
        town.Buildings[BuildingType.Theater].Level = theater;
        return town;
    }

    private static CelebrationSlotStatus StatusOf(CulturePlan plan, Town town, CelebrationType type) =>
        plan.Towns.Single(t => t.Town == town).Slots.Single(s => s.Type == type).Status;

    [Fact]
    public void Startable_affordable_celebrations_are_planned_and_share_the_town_resources()
    {
        // 40k of each resource pays for a party (15k/18k/15k) and then a theater (10k/12k/10k).
        var rich = CreateTown(1, "Rich", wood: 40_000, academy: 30, theater: 1);
        // 20,000 of each resource would pay for a party, so the NotStartable party below comes
        // from academy level 29.
        var poor = CreateTown(2, "Poor", wood: 20_000, academy: 29, theater: 1);
        var running = DateTime.Now.AddHours(1);
        // Town 2's theater is already running and ends an hour from now, which becomes the plan's
        // NextFinishedAt.
        var overview = new CultureOverview { RunningCelebrations = [new RunningCelebration(2, CelebrationType.Theater, running)] };
        var config = new CultureConfiguration { OrpheusFocus = OrpheusFocus.None };

        CulturePlan plan = CulturePlanner.CreatePlan([rich, poor], overview, config, battlePoints: null, gold: null);

        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, rich, CelebrationType.Party));
        // 40,000 - 15,000/18,000/15,000 leaves 25,000/22,000/25,000, still enough for a theater at
        // 10,000/12,000/10,000.
        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, rich, CelebrationType.Theater));
        Assert.Equal(CelebrationSlotStatus.Disabled, StatusOf(plan, rich, CelebrationType.Games));
        Assert.Equal(CelebrationSlotStatus.NotStartable, StatusOf(plan, poor, CelebrationType.Party));
        Assert.Equal(CelebrationSlotStatus.Running, StatusOf(plan, poor, CelebrationType.Theater));
        // Only the rich town's party and theater are planned.
        Assert.Equal(2, plan.PlannedSlots.Count);
        Assert.Equal(running, plan.NextFinishedAt);
    }

    [Fact]
    public void Battle_points_and_gold_are_spent_down_to_their_reserves()
    {
        // The towns have no resources and no academy, so only the shared battle points and gold
        // decide the triumphs.
        var towns = new[] { CreateTown(1, "A"), CreateTown(2, "B") };
        var config = new CultureConfiguration
        {
            OrpheusFocus = OrpheusFocus.None, PartyEnabled = false, TheaterEnabled = false,
            TriumphEnabled = true, GamesEnabled = true, BattlePointsReserve = 200, GoldReserve = 60
        };

        // 800 - 200 pays for two triumphs of 300; 150 - 60 pays for one game of 50.
        CulturePlan plan = CulturePlanner.CreatePlan(towns, new CultureOverview(), config, battlePoints: 800, gold: 150);

        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, towns[0], CelebrationType.Triumph));
        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, towns[1], CelebrationType.Triumph));
        // Games need academy level 30 as well.
        Assert.Equal(CelebrationSlotStatus.NotStartable, StatusOf(plan, towns[0], CelebrationType.Games));

        towns[0].Buildings[BuildingType.Academy].Level = 30;
        towns[1].Buildings[BuildingType.Academy].Level = 30;
        // 700 - 200 leaves 500, enough for one triumph of 300; 150 - 60 leaves 90, enough for one
        // game of 50, so the second town gets neither.
        plan = CulturePlanner.CreatePlan(towns, new CultureOverview(), config, battlePoints: 700, gold: 150);

        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, towns[0], CelebrationType.Triumph));
        Assert.Equal(CelebrationSlotStatus.InsufficientBudget, StatusOf(plan, towns[1], CelebrationType.Triumph));
        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, towns[0], CelebrationType.Games));
        Assert.Equal(CelebrationSlotStatus.InsufficientBudget, StatusOf(plan, towns[1], CelebrationType.Games));
    }

    [Fact]
    public void Orpheus_town_goes_first_and_is_required_when_the_focus_says_so()
    {
        var plain = CreateTown(1, "Alpha");
        // This Orpheus is only cured an hour from now, so its town is not taken as the Orpheus
        // town.
        var injured = CreateTown(2, "Beta", hero: new Hero { Type = HeroType.Orpheus, CuredAt = DateTime.Now.AddHours(1) });
        var orpheus = CreateTown(3, "Gamma", hero: new Hero { Type = HeroType.Orpheus });
        var config = new CultureConfiguration { PartyEnabled = false, TheaterEnabled = false, TriumphEnabled = true };

        CulturePlan plan = CulturePlanner.CreatePlan([plain, injured, orpheus], new CultureOverview(), config, battlePoints: 300, gold: null);

        Assert.Equal(3, plan.OrpheusTownId);
        // The Orpheus town comes first and the others keep their input order.
        Assert.Equal(new[] { orpheus, plain, injured }, plan.Towns.Select(t => t.Town));
        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, orpheus, CelebrationType.Triumph));
        // 300 battle points pay for one triumph here, and the Orpheus town takes it because it is
        // planned first.
        Assert.Equal(CelebrationSlotStatus.InsufficientBudget, StatusOf(plan, plain, CelebrationType.Triumph));

        config.OrpheusFocus = OrpheusFocus.Required;
        // 600 battle points would pay for two triumphs, but under Required the town without
        // Orpheus reports MissingOrpheus instead of InsufficientBudget.
        plan = CulturePlanner.CreatePlan([plain, orpheus], new CultureOverview(), config, battlePoints: 600, gold: null);

        Assert.Equal(CelebrationSlotStatus.Planned, StatusOf(plan, orpheus, CelebrationType.Triumph));
        Assert.Equal(CelebrationSlotStatus.MissingOrpheus, StatusOf(plan, plain, CelebrationType.Triumph));
    }
}
