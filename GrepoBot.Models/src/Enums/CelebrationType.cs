namespace GrepoBot.Models.Enums;

public enum CelebrationType
{
    Party,
    Games,
    Triumph,
    Theater
}
