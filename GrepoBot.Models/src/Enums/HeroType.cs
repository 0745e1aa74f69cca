namespace GrepoBot.Models.Enums;

public enum HeroType
{
    Orpheus
}
