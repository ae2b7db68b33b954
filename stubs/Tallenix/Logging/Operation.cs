// Stand-in for the Tallenix logging library (Abstractions.Operation), which no registry serves:
// only the member this library calls, written from its callers.
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.Logging.Abstractions.Operation;

public static class OperationLoggerExtensions
{
    /// <summary>
    /// Logs the operation's start at Debug now and its end when the returned scope is disposed.
    /// </summary>
    public static IDisposable LogOperationDebug(this ILogger logger, string operation)
    {
        logger.LogDebug("Start: {Operation}", operation);
        return new OperationScope(logger, operation);
    }

    private sealed class OperationScope(ILogger logger, string operation) : IDisposable
    {
        public void Dispose() => logger.LogDebug("End: {Operation}", operation);
    }
}
