namespace GrepoBot.Models.Enums;

public enum FarmingStrategy
{
    Default
}
