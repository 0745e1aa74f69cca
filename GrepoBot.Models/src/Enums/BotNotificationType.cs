namespace GrepoBot.Models.Enums;

/// <summary>
/// Info, Success, Warning and Error carry reports; State tells that the running state changed and
/// Progress carries a message, a percentage and the next run.
/// </summary>
public enum BotNotificationType
{
    Info,
    Success,
    Warning,
    Error,
    State,
    Progress
}
