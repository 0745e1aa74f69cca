namespace GrepoBot.Client.Pages.ConsolePage;

/// <summary>
/// The lowest severity the Console page shows.
/// </summary>
public enum ConsoleLevelFilter
{
    InfoAndAbove,
    All,
    WarningsAndErrors,
    ErrorsOnly
}
