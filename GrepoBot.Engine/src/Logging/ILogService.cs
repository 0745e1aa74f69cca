namespace GrepoBot.Engine.Logging;

public interface ILogService
{
    /// <summary>
    /// Every entry of the run; a new subscriber first receives the latest ones already written.
    /// </summary>
    IObservable<LogEntry> Entries { get; }

    string LogsDirectory { get; }

    string GetActiveLogFilePath();
}
