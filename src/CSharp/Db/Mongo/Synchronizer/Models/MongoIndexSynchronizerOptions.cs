/*
 * Per-call synchronizer settings: chunk size, optional concurrent chunk count, and how stored
 * records absent from the updates are handled.
 */
namespace Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Models;

public readonly record struct MongoIndexSynchronizerOptions
{
    public required int ChunkSize { get; init; }
        
    public required bool AllowConcurrency { get; init; }
    public required int ConcurrencyCount { get; init; }
    
    public required NonUpdatedHandlingPolicy NonUpdatedHandling { get; init; }
}
