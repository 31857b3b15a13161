using Seamless.Core;

namespace Seamless.Client;

/// <summary>
/// The client's log: client-yyyyMMdd.log files in <see cref="Directory"/>, written by Core's FileLogWriter.
/// Before <see cref="Init"/> (and after <see cref="Dispose"/>) nothing is written.
/// </summary>
public static class ClientLog
{
    static FileLogWriter? _writer;

    public static string Directory { get; } = Path.Combine(Path.GetDirectoryName(ClientConfig.FilePath)!, "logs");

    public static void Init(string? level, int retentionDays)
    {
        _writer?.Dispose();
        _writer = new FileLogWriter(Directory, "client", retentionDays) { MinLevel = FileLogWriter.Parse(level ?? "") };
    }

    public static void SetLevel(string? level)
    {
        if (_writer is { } w) w.MinLevel = FileLogWriter.Parse(level ?? "");
    }

    public static void Debug(string category, string message, Exception? exception = null) => Write(LogSeverity.Debug, category, message, exception);
    public static void Info(string category, string message, Exception? exception = null) => Write(LogSeverity.Information, category, message, exception);
    public static void Warn(string category, string message, Exception? exception = null) => Write(LogSeverity.Warning, category, message, exception);
    public static void Error(string category, string message, Exception? exception = null) => Write(LogSeverity.Error, category, message, exception);

    static void Write(LogSeverity level, string category, string message, Exception? exception) =>
        _writer?.Write(level, category, message, exception!);

    public static void Flush() => _writer?.Flush();

    public static void Dispose()
    {
        _writer?.Dispose();
        _writer = null;
    }
}
