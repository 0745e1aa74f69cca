namespace GrepoBot.Models.Enums;

public enum BuildingType
{
    Main,
    Lumber,
    Farm,
    Stoner,
    Storage,
    Ironer,
    Barracks,
    Temple,
    Market,
    Docks,
    Academy,
    Wall,
    Hide,
    Place,
    Theater,
    Thermal,
    Tower,
    Statue,
    Library,
    Lighthouse,
    Oracle,
    Trade_Office
}
