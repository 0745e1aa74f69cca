namespace GrepoBot.Engine.Logging;

public record LogEntry(DateTime Timestamp, LogSeverity Severity, string Category, string Message, string? Caller = null)
{
    /// <summary>
    /// For example "14:02:07 [Warning] [General] Not enough resources (ProcessTown)"; the precise
    /// form adds milliseconds.
    /// </summary>
    public string ToDisplayString(bool preciseTime)
    {
        string time = Timestamp.ToString(preciseTime ? "HH:mm:ss.fff" : "HH:mm:ss");
        string caller = Caller is null ? string.Empty : $" ({Caller})";
        return $"{time} [{Severity}] [{Category}] {Message}{caller}";
    }
}
