namespace GrepoBot.Models.Enums;

public enum OrpheusFocus
{
    None,
    Prioritize,
    Required
}
