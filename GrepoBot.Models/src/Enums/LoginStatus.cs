namespace GrepoBot.Models.Enums;

public enum LoginStatus
{
    OpeningPage,
    LoggingIntoGame,
    LoggingIntoWorld,
    LoadingData
}
