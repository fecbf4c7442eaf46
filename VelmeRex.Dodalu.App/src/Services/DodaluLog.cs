/*
 * Appends one-line entries to a per-day log file under DodaluLocalState.LogsDirectory. The async
 * methods write synchronously and return an already completed task. A lock serialises appends
 * within the process.
 */
using VelmeRex.Dodalu.Core;
using System.Text;

namespace VelmeRex.Dodalu.App.Services;

internal static class DodaluLog
{
    public static string LogDirectory => DodaluLocalState.LogsDirectory;
    /// <summary>
    /// Named dodalu-yyyyMMdd.log from the local clock, so entries roll into a new file at local
    /// midnight.
    /// </summary>
    public static string CurrentLogPath => Path.Combine(LogDirectory, $"dodalu-{DateTimeOffset.Now:yyyyMMdd}.log");

    public static Task InfoAsync(string message, IReadOnlyDictionary<string, string?>? details = null)
    {
        Write("INFO", message, details);
        return Task.CompletedTask;
    }

    public static Task ErrorAsync(string message, Exception exception, IReadOnlyDictionary<string, string?>? details = null)
    {
        // The exception keys are set after the caller's details are copied, so they overwrite any
        // caller entries with the same names.
        var merged = new Dictionary<string, string?>(details ?? new Dictionary<string, string?>())
        {
            ["exceptionType"] = exception.GetType().FullName,
            ["exceptionMessage"] = exception.Message,
            ["stackTrace"] = exception.StackTrace
        };
        Write("ERROR", message, merged);
        return Task.CompletedTask;
    }

    private static readonly object Gate = new();

    private static void Write(string level, string message, IReadOnlyDictionary<string, string?>? details)
    {
        var builder = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("O"))
            .Append(" [").Append(level).Append("] ")
            .Append(message);
        if (details is not null)
        {
            // Each detail is appended as " | key=value", e.g. " | cardId=c1".
            foreach (var (key, value) in details)
                builder.Append(" | ").Append(key).Append('=').Append(Sanitize(value));
        }

        builder.AppendLine();
        lock (Gate)
        {
            // The folder is created on every write, so logging keeps working if it is removed
            // while running.
            Directory.CreateDirectory(LogDirectory);
            File.AppendAllText(CurrentLogPath, builder.ToString(), new UTF8Encoding(false));
        }
    }

    private static string Sanitize(string? value)
    {
        // Null or whitespace values show as "<empty>", and line breaks are escaped so every entry
        // stays on one line.
        if (string.IsNullOrWhiteSpace(value))
            return "<empty>";
        return value.Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);
    }
}
