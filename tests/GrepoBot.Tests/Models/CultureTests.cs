using GrepoBot.Models.Bot;
using GrepoBot.Models.Entities;
using GrepoBot.Models.Enums;
using Xunit;

namespace GrepoBot.Tests.Models;

public class CultureTests
{
    [Fact]
    public void Progress_counts_running_celebrations_as_pending_points()
    {
        var progress = CultureProgress.Create(98, 100, 3)!;

        Assert.Equal((2, 0, 1), (progress.Remaining, progress.RemainingAfterPending, progress.Overflow));
        Assert.True(progress.IsLevelReachedWithPending);
        Assert.Equal(98d, progress.Percent);
        Assert.Equal(100d, progress.PercentWithPending);
    }

    [Fact]
    public void Progress_is_unknown_without_counts_and_full_without_a_next_level()
    {
        Assert.Null(CultureProgress.Create(null, 100, 0));
        Assert.Null(CultureProgress.Create(5, null, 0));

        var last = CultureProgress.Create(-5, 0, -1)!;
        Assert.Equal((0, 0, 0), (last.Current, last.Remaining, last.Pending));
        Assert.True(last.IsLevelReached);
        Assert.Equal(100d, last.Percent);
    }

    [Fact]
    public void Plan_lists_planned_slots_and_the_next_finish()
    {
        var town = new Town { ID = 1, Name = "A" };
        var soon = new DateTime(2030, 1, 1, 10, 0, 0);
        var plan = new CulturePlan
        {
            Overview = new CultureOverview { RunningCelebrations = [new RunningCelebration(1, CelebrationType.Party, soon)] },
            Towns =
            [
                new TownCulturePlan(town, false,
                [
                    new CelebrationSlot(town, CelebrationType.Party, CelebrationSlotStatus.Running, soon.AddHours(2)),
                    new CelebrationSlot(town, CelebrationType.Theater, CelebrationSlotStatus.Running, soon),
                    new CelebrationSlot(town, CelebrationType.Games, CelebrationSlotStatus.Planned),
                    new CelebrationSlot(town, CelebrationType.Triumph),
                ])
            ]
        };

        Assert.Equal(CelebrationType.Games, Assert.Single(plan.PlannedSlots).Type);
        Assert.Equal(CelebrationSlotStatus.Disabled, plan.Towns[0].Slots[3].Status);
        Assert.Equal(soon, plan.NextFinishedAt);
        Assert.Equal(1, plan.RunningCount);
    }
}
