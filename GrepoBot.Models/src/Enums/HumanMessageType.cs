namespace GrepoBot.Models.Enums;

public enum HumanMessageType
{
    Error,
    Success
}
