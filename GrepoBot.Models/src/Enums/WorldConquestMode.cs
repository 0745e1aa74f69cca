namespace GrepoBot.Models.Enums;

public enum WorldConquestMode
{
    Conquest,
    RevoltDays
}
