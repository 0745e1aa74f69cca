namespace GrepoBot.Models.Enums;

public enum LoginAttemptResult
{
    Success,
    InvalidCredentials,
    InvalidWorld,
    PlayerConquered,
    PlayerDeleted
}
