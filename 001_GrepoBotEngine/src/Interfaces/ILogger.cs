namespace GrepoBot.Engine.Interfaces;

/// <summary>
/// <paramref name="source"/> names the calling member and is shown as the entry's caller.
/// </summary>
public interface ILogger
{
    void Trace(string message, Exception? exception = null, string? source = null);
    void Debug(string message, Exception? exception = null, string? source = null);
    void Info(string message, Exception? exception = null, string? source = null);
    void Warn(string message, Exception? exception = null, string? source = null);
    void Error(string message, Exception? exception = null, string? source = null);
    void Success(string message, Exception? exception = null, string? source = null);
}
