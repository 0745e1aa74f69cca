namespace GrepoBot.Engine.Logging;

/// <summary>
/// Ordered from least to most severe; filters compare with &lt;.
/// </summary>
public enum LogSeverity
{
    Trace,
    Debug,
    Information,
    Success,
    Warning,
    Error
}
