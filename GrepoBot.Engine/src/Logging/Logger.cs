/*
 * Turns each log call into a LogEntry, writes it as one line to this run's file and publishes it
 * through a replay subject that keeps the latest entries for late subscribers. The public severity
 * methods only choose the severity and hand off to Write. Write takes the console category from
 * the caller's file name, then writes the line and publishes the entry under one lock. Dispose
 * takes the same lock, so closing the writer and completing the stream cannot fall between a line
 * and its publication.
 */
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
    /// <summary>
    /// Fallback category, used when no entry of CATEGORIES matches the file name.
    /// </summary>
    private const string CATEGORY = "General";
    /// <summary>
    /// Size of the replay buffer: a subscriber that joins late first gets at most this many earlier
    /// entries, then the live ones.
    /// </summary>
    private const int REPLAYED_ENTRIES = 500;

    /// <summary>
    /// The console's categories by a part of the writing file's name, the first match wins.
    /// </summary>
    private static readonly (string FileNamePart, string Category)[] CATEGORIES =
    [
        ("Settings", "Settings"), ("Configuration", "Settings"),
        ("Farming", "Farming"), ("VillageUpgrade", "Farming"),
        ("Building", "Building"), ("AutoComplete", "Building"),
        ("BanditCamp", "BanditCamp"), ("Attack", "Attack"), ("Culture", "Culture"), ("Hide", "Hide"), ("Script", "Scripts"),
        ("Login", "Session"), ("GameState", "Session"), ("Browser", "Browser"), ("GameData", "Network"), ("Database", "Database"),
        ("Update", "System"), ("MainWindow", "System")
    ];

    private readonly Lock _sync = new();
    private readonly ReplaySubject<LogEntry> _entries = new(REPLAYED_ENTRIES);
    private readonly string _logFilePath;
    private readonly StreamWriter _writer;

    public Logger(string? logsDirectory = null)
    {
        LogsDirectory = logsDirectory ?? AppPaths.LogsDirectory;
        Directory.CreateDirectory(LogsDirectory);
        _logFilePath = Path.Combine(LogsDirectory, $"grepobot_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        // Append mode with FileShare.ReadWrite lets other readers open the file while it is
        // written, and AutoFlush pushes each line to disk at once.
        _writer = new StreamWriter(new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public IObservable<LogEntry> Entries => _entries;

    public string LogsDirectory { get; }

    public string GetActiveLogFilePath() => _logFilePath;

    public void Trace(string message, Exception? exception = null, string? source = null, string callerFilePath = "") => Write(LogSeverity.Trace, message, exception, source, callerFilePath);
    public void Debug(string message, Exception? exception = null, string? source = null, string callerFilePath = "") => Write(LogSeverity.Debug, message, exception, source, callerFilePath);
    public void Info(string message, Exception? exception = null, string? source = null, string callerFilePath = "") => Write(LogSeverity.Information, message, exception, source, callerFilePath);
    public void Warn(string message, Exception? exception = null, string? source = null, string callerFilePath = "") => Write(LogSeverity.Warning, message, exception, source, callerFilePath);
    public void Error(string message, Exception? exception = null, string? source = null, string callerFilePath = "") => Write(LogSeverity.Error, message, exception, source, callerFilePath);
    public void Success(string message, Exception? exception = null, string? source = null, string callerFilePath = "") => Write(LogSeverity.Success, message, exception, source, callerFilePath);

    public void Dispose()
    {
        // Same lock as Write, so the writer is not closed and the stream not completed in the
        // middle of a write.
        using var scope = _sync.EnterScope();
        _writer.Dispose();
        _entries.OnCompleted();
    }

    private void Write(LogSeverity severity, string message, Exception? exception, string? source, string callerFilePath)
    {
        string text = exception is null ? message : $"{message}{Environment.NewLine}{exception}";
        // Keeps the text after the last slash or backslash, so "C:\src\FarmingManager.cs" gives
        // "FarmingManager.cs". With no separator, LastIndexOfAny returns -1 and the whole string
        // is kept.
        string fileName = callerFilePath[(callerFilePath.LastIndexOfAny(['/', '\\']) + 1)..];
        // Order decides: a file named "BuildingUpdateService.cs" matches "Building" before
        // "Update" and gets Building. With no match, FirstOrDefault returns a default tuple whose
        // Category is null, and ?? turns that into General.
        string category = CATEGORIES.FirstOrDefault(c => fileName.Contains(c.FileNamePart, StringComparison.OrdinalIgnoreCase)).Category ?? CATEGORY;
        var entry = new LogEntry(DateTime.Now, severity, category, text, source);

        // One lock keeps file lines whole and gives subscribers one entry at a time.
        using var scope = _sync.EnterScope();
        // The file always gets the precise form with milliseconds, e.g. "14:02:07.123 [Warning]
        // [Farming] ...".
        _writer.WriteLine(entry.ToDisplayString(preciseTime: true));
        _entries.OnNext(entry);
    }
}
