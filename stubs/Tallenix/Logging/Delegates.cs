// Stand-in for the Tallenix logging library (Tools.Delegates), which no registry serves:
// only the members this library calls, written from its callers.
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.Logging.Tools.Delegates;

/// <summary>
/// Logs a message template with its arguments at a level fixed when the delegate was made.
/// </summary>
public delegate void Logger(string message, params object?[] args);

public static class LoggerDelegates
{
    public static Logger ErrorDelegate(this ILogger logger) => For(logger, LogLevel.Error);

    public static Logger WarningDelegate(this ILogger logger) => For(logger, LogLevel.Warning);

    public static Logger TraceDelegate(this ILogger logger) => For(logger, LogLevel.Trace);

    private static Logger For(ILogger logger, LogLevel level) =>
        (message, args) => logger.Log(level, message, args);
}
