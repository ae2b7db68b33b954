using Cyvatra.Libraries.CSharp.Server.Async.Pool.Models;

namespace Cyvatra.Libraries.CSharp.Server.Async.Pool;

public static class TaskPool
{
    /// <summary>
    /// Splits the items, in order, into chunks of <see cref="TaskPoolWithChunksOptions.ChunkSize"/> and runs
    /// at most <see cref="TaskPoolWithChunksOptions.ConcurrentTasks"/> of them at once. A chunk whose run
    /// throws, is cancelled or gives null has failed.
    /// </summary>
    public static async Task<TaskPoolResult> RunWithChunkAsync<TItem, TResult>(
        IEnumerable<TItem> items,
        TaskPoolWithChunksOptions options,
        Func<IEnumerable<TItem>, Task<TResult>> run)
    {
        using var gate = new SemaphoreSlim(options.ConcurrentTasks);

        var runs = items.Chunk(options.ChunkSize).Select(async chunk =>
        {
            await gate.WaitAsync();
            try
            {
                return await run(chunk) is not null;
            }
            catch
            {
                return false;
            }
            finally
            {
                gate.Release();
            }
        });

        var outcomes = await Task.WhenAll(runs);
        return new TaskPoolResult(outcomes.Count(succeeded => !succeeded));
    }
}
