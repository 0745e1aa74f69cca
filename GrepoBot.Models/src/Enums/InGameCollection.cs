namespace GrepoBot.Models.Enums;

public enum InGameCollection
{
    Towns,
    BuildingData,
    BuildingOrders,
    FarmTowns,
    FarmTownRelations,
    MovementsUnits,
    Units,
    Celebrations,
    PlayerHeroes
}
