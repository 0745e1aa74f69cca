using System.Reactive.Subjects;
using GrepoBot.Engine.Interfaces;
using GrepoBot.Models.Constants;

namespace GrepoBot.Engine.Logging;

/// <summary>
/// Writes each entry as one line to this run's file (grepobot_yyyyMMdd_HHmmss.log in the logs
/// folder) and publishes it on <see cref="Entries"/>.
/// </summary>
public sealed class Logger : ILogger, ILogService, IDisposable
{
    private const string CATEGORY = "General";
    private const int REPLAYED_ENTRIES = 500;

    private readonly Lock _sync = new();
    private readonly ReplaySubject<LogEntry> _entries = new(REPLAYED_ENTRIES);
    private readonly string _logFilePath;
    private readonly StreamWriter _writer;

    public Logger(string? logsDirectory = null)
    {
        LogsDirectory = logsDirectory ?? AppPaths.LogsDirectory;
        Directory.CreateDirectory(LogsDirectory);
        _logFilePath = Path.Combine(LogsDirectory, $"grepobot_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        _writer = new StreamWriter(new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public IObservable<LogEntry> Entries => _entries;

    public string LogsDirectory { get; }

    public string GetActiveLogFilePath() => _logFilePath;

    public void Trace(string message, Exception? exception = null, string? source = null) => Write(LogSeverity.Trace, message, exception, source);
    public void Debug(string message, Exception? exception = null, string? source = null) => Write(LogSeverity.Debug, message, exception, source);
    public void Info(string message, Exception? exception = null, string? source = null) => Write(LogSeverity.Information, message, exception, source);
    public void Warn(string message, Exception? exception = null, string? source = null) => Write(LogSeverity.Warning, message, exception, source);
    public void Error(string message, Exception? exception = null, string? source = null) => Write(LogSeverity.Error, message, exception, source);
    public void Success(string message, Exception? exception = null, string? source = null) => Write(LogSeverity.Success, message, exception, source);

    public void Dispose()
    {
        using var scope = _sync.EnterScope();
        _writer.Dispose();
        _entries.OnCompleted();
    }

    private void Write(LogSeverity severity, string message, Exception? exception, string? source)
    {
        string text = exception is null ? message : $"{message}{Environment.NewLine}{exception}";
        var entry = new LogEntry(DateTime.Now, severity, CATEGORY, text, source);

        // One lock keeps file lines whole and gives subscribers one entry at a time.
        using var scope = _sync.EnterScope();
        _writer.WriteLine(entry.ToDisplayString(preciseTime: true));
        _entries.OnNext(entry);
    }
}
