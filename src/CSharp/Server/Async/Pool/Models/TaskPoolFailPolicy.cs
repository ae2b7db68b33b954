namespace Cyvatra.Libraries.CSharp.Server.Async.Pool.Models;

/// <summary>
/// What counts as a failed chunk.
/// </summary>
public enum TaskPoolFailPolicy
{
    /// <summary>A chunk has failed when its task throws, is cancelled or gives null.</summary>
    SuccessfulCompletionOnly
}
