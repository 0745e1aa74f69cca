namespace GrepoBot.Models.Enums;

public enum RequestController
{
    FrontendBridge,
    FarmTownOverviews,
    MapData,
    TownOverviews,
    BuildingPlace,
    BuildingHide,
    BanditCamp,
    BuildingMain
}
