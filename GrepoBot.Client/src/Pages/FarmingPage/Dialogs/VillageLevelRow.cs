/*
 * Holds one level-chart entry: its village count, the largest count, and whether it reaches the
 * target.
 */
namespace GrepoBot.Client.Pages.FarmingPage.Dialogs;

public record VillageLevelRow(string Label, int Count, int MaxCount, bool IsAtTarget);
