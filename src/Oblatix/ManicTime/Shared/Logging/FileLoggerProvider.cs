using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Sends ILogger output to a FileLoggerWriter, or to the application log's writer when none is given.
/// </summary>
public class FileLoggerProvider(FileLoggerWriter? writer) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(writer, categoryName);

    public void Dispose()
    {
    }

    private class FileLogger(FileLoggerWriter? writer, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; lines carry no scope data.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace messages are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // The exception follows on its own line. The level is written in upper case, for
                // example "WARNING", and the writer is chosen on each call.
                string message = formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception);
                (writer ?? ApplicationLog.Writer)?.Write(logLevel.ToString().ToUpperInvariant(), category, message);
            }
        }
    }
}
