using System.Runtime.CompilerServices;

namespace GrepoBot.Engine.Interfaces;

/// <summary>
/// <paramref name="source"/> names the calling member and is shown as the entry's caller; the entry's
/// category follows the name of the file that wrote it (<paramref name="callerFilePath"/>).
/// </summary>
public interface ILogger
{
    void Trace(string message, Exception? exception = null, string? source = null, [CallerFilePath] string callerFilePath = "");
    void Debug(string message, Exception? exception = null, string? source = null, [CallerFilePath] string callerFilePath = "");
    void Info(string message, Exception? exception = null, string? source = null, [CallerFilePath] string callerFilePath = "");
    void Warn(string message, Exception? exception = null, string? source = null, [CallerFilePath] string callerFilePath = "");
    void Error(string message, Exception? exception = null, string? source = null, [CallerFilePath] string callerFilePath = "");
    void Success(string message, Exception? exception = null, string? source = null, [CallerFilePath] string callerFilePath = "");
}
