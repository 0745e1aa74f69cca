namespace GrepoBot.Models.Enums;

public enum RequestAction
{
    Execute,
    Refetch,
    Index,
    GetFarmtownsForTown,
    GetFarmtownsFromMultipleTowns,
    ClaimLoadsMultiple,
    GetChunks,
    CultureOverview,
    StartAllCelebrations,
    StartCelebration,
    Culture,
    StoreIron,
    Attack,
    ClaimReward,
    Build,
    TearDown,
    CompleteForFree
}
