/*
 * Counts the failed chunks of a pool run; one failure makes it unsuccessful.
 */
namespace Cyvatra.Libraries.CSharp.Server.Async.Pool.Models;

public sealed record TaskPoolResult(int FailedChunks)
{
    public bool HasFailed => FailedChunks > 0;

    public bool IsSuccessful => !HasFailed;
}
