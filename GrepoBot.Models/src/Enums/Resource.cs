namespace GrepoBot.Models.Enums;

public enum Resource
{
    Wood,
    Stone,
    Iron
}
