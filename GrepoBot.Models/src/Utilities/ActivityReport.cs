namespace GrepoBot.Models.Utilities;

using System;
using Enums;

/// <summary>
/// Represents a status update from an automation manager.
/// Designed to be flexible for both console logging and UI toast notifications.
/// </summary>
public record ActivityReport
{
    /// <summary> The specific manager providing the update (e.g. "FarmLogic"). </summary>
    public required string ManagerName { get; init; }

    /// <summary> The high-level action being performed (e.g. "City 123456789"). </summary>
    public required string Action { get; init; }

    /// <summary> Optional detail or log message. </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary> Progress percentage (0-100). Use -1 for indeterminate progress. </summary>
    public int Progress { get; init; }

    /// <summary> If true, the UI should display a real-time toast notification. </summary>
    public bool ShowToast { get; init; }

    /// <summary> The severity or category of the report. </summary>
    public BotNotificationType Type { get; init; } = BotNotificationType.Info;

    /// <summary> If applicable, the next scheduled time for the action to run. </summary>
    public DateTime? NextRunAt { get; init; }

    /// <summary>
    /// As a record, two reports with equal fields compare equal. With an empty Message this still
    /// yields e.g. "[FarmLogic] City 1 - ", keeping the trailing separator.
    /// </summary>
    public override string ToString() => $"[{ManagerName}] {Action} - {Message}";
}
