/*
 * Notification pairing a type with optional message, progress, running flag and report.
 */
namespace GrepoBot.Models.Utilities;

using Enums;

public record BotNotification(
    BotNotificationType Type,
    string Message = "",
    int Progress = 0, 
    bool IsRunning = false,
    ActivityReport Report = null); 
