namespace Cyvatra.Libraries.CSharp.Server.Async.Pool.Models;

public sealed record TaskPoolWithChunksOptions
{
    /// <summary>
    /// How many items go to one run.
    /// </summary>
    public int ChunkSize { get; init; }

    /// <summary>
    /// How many runs may be under way at once.
    /// </summary>
    public int ConcurrentTasks { get; init; }

    public TaskPoolFailPolicy FailPolicy { get; init; }
}
