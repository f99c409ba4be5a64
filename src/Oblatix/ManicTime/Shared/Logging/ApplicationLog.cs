using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log; writes through the program's FileLoggerWriter once it is set.
/// </summary>
public static class ApplicationLog
{
    private const string Category = "Application";

    public static FileLoggerWriter? Writer { get; private set; }

    /// <summary>
    /// Writes made before this are dropped silently.
    /// </summary>
    public static void Initialize(FileLoggerWriter writer) => Writer = writer;

    public static void WriteInfo(string message) => Writer?.Write("INFO", Category, message);

    /// <summary>
    /// Goes through string.Format, so braces in the literal text must be doubled.
    /// </summary>
    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

    public static void WriteInfo(ApplicationStopLogEntry entry) => WriteInfo(entry.ToString());

    public static void WriteError(Exception ex) => Writer?.Write("ERROR", Category, ex.ToString());
}
