/*
 * Brings a Mongo collection in line with a given set of documents. Each document becomes an update
 * operation keyed by the caller's key selector, and the operations run in chunks through TaskPool
 * against the repository's bulk execute. Unless the policy is Ignore, the stored keys are then
 * fetched. Those not among the given documents become remove or soft-remove operations, which run
 * through the same chunked path. A failed chunk run throws, which stops the removal step.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using Tallenix.Libraries.CSharp.Logging.Abstractions.Operation;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Models;
using Cyvatra.Libraries.CSharp.Server.Async.Pool;
using Cyvatra.Libraries.CSharp.Server.Async.Pool.Models;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer;

internal sealed class MongoIndexSynchronizer<TDocument> : IMongoIndexSynchronizer<TDocument>
    where TDocument : class, IDataType<ObjectId>
{
    /// <summary>
    /// Supplies the per-document write models and the stored key values, and runs the bulk
    /// execution that each chunk is sent to.
    /// </summary>
    private readonly IMongoIndexRepository<TDocument> _repository;
    private readonly ILogger<MongoIndexSynchronizer<TDocument>> _logger;
    
    public MongoIndexSynchronizer(
        IMongoIndexRepository<TDocument> repository,
        ILogger<MongoIndexSynchronizer<TDocument>> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    async Task IMongoIndexSynchronizer<TDocument>.UpdateAsync<TKey>(IEnumerable<TDocument> updates,
        Expression<Func<TDocument, TKey>> keySelector,
        MongoIndexSynchronizerOptions options)
    {
        // Null or empty input returns before anything is written, so an empty batch never triggers
        // removal of stored records.
        if (updates.IsNullOrEmpty()) return;
        
        await SaveUpdatesAsync(updates, keySelector, options);

        // Removal runs only after saving has finished; ApplyOperationsAsync throws on failure, so
        // a failed save means no removal is attempted.
        if (options.NonUpdatedHandling != NonUpdatedHandlingPolicy.Ignore)
        {
            await RemoveNotUpdatedAsync(updates, keySelector, options);
        }
    }
    
    private Task<bool> SaveUpdatesAsync<TKey>(
        IEnumerable<TDocument> updates,
        Expression<Func<TDocument, TKey>> keySelector,
        MongoIndexSynchronizerOptions options)
    {
        using var _ = _logger.LogOperationDebug("SaveUpdatesAsync: Prepare and save documents.");
        
        // Materialising the lazy sequence builds all update models inside this debug scope, before
        // any chunk is executed.
        var operations = BuildUpdateOperations(updates, keySelector)
            .ToImmutableArray();

        return ApplyOperationsAsync(operations, options);
    }

    private IEnumerable<WriteModel<TDocument>> BuildUpdateOperations<TKey>(
        IEnumerable<TDocument> updates,
        Expression<Func<TDocument, TKey>> keySelector)
    {
        using var _ = _logger.LogOperationDebug("BuildUpdateOperations: Prepare update operations.");
        // The expression is compiled once per call and also passed whole to the repository, which
        // receives both the extracted key and the selector.
        var selectKeyFunc = keySelector.Compile();
        
        foreach (var update in updates)
        {
            var updatedKey = selectKeyFunc(update);
            yield return _repository.BuildUpdateOperation(update, updatedKey, keySelector);
        }
    }

    private async Task<bool> RemoveNotUpdatedAsync<TKey>(
        IEnumerable<TDocument> updates,
        Expression<Func<TDocument, TKey>> keySelector,
        MongoIndexSynchronizerOptions options)
    {
        using var _ = _logger.LogOperationDebug("RemoveNotUpdatedAsync: Remove documents that were not updated.");
        
        // Keys are compared with TKey's default equality, and duplicate keys among the updates
        // collapse into one entry.
        var updatedKeys = updates
            .Select(keySelector.Compile().Invoke)
            .ToHashSet();

        var useSoftRemoval = NonUpdatedHandlingPolicy.SoftRemoval == options.NonUpdatedHandling;
        
        var storedRemoveKeys = await _repository
            .GetKeyValuesAsync(keySelector, useSoftRemoval);

        // Example: updated keys {A, B} and stored keys [A, C] leave only C to remove.
        var keysToRemove = GetNotUpdatedKeys(updatedKeys, storedRemoveKeys).ToImmutableArray();
        
        // When there is nothing to remove, the call counts as a success without going through the
        // task pool.
        if (keysToRemove.IsNullOrEmpty()) return true;
        
        var operations = BuildRemoveOperations(keysToRemove, keySelector, useSoftRemoval).ToImmutableArray();
        
        return await ApplyOperationsAsync(operations, options);
    }

    private IEnumerable<TKey> GetNotUpdatedKeys<TKey>(HashSet<TKey> updated, IEnumerable<TKey> stored)
    {
        using var _ = _logger.LogOperationDebug("GetNotUpdatedKeys: Get fields from not updated documents.");
        
        foreach (var value in stored)
        {
            if (updated.Contains(value)) continue;
            yield return value;
        }
    }

    private IEnumerable<WriteModel<TDocument>> BuildRemoveOperations<TKey>(
        IEnumerable<TKey> keys,
        Expression<Func<TDocument, TKey>> keySelector,
        bool useSoftRemoval)
    {
        using var _ = _logger.LogOperationDebug("BuildRemoveOperations: Prepare remove operations.");

        foreach (var key in keys)
        {
            // The flag is passed on so the repository decides whether to build a soft-removal
            // model.
            yield return _repository.BuildRemoveOperation(key, keySelector, useSoftRemoval);
        }
    }
    
    private async Task<bool> ApplyOperationsAsync(
        IEnumerable<WriteModel<TDocument>> operations,
        MongoIndexSynchronizerOptions options)
    {
        using var _ = _logger.LogOperationDebug("ApplyOperationsAsync: Apply operations by chunks.");
        
        var chunkOptions = new TaskPoolWithChunksOptions
        {
            ChunkSize = options.ChunkSize,
            ConcurrentTasks = PrepareConcurrentTasks(options),
            FailPolicy = TaskPoolFailPolicy.SuccessfulCompletionOnly
        };

        // Each chunk of up to ChunkSize operations is passed to the repository's BulkExecuteAsync,
        // with concurrency taken from PrepareConcurrentTasks.
        var result = await TaskPool.RunWithChunkAsync(
            operations,
            chunkOptions,
            _repository.BulkExecuteAsync);

        // Failure is reported by throwing, not through the returned flag.
        if (result.HasFailed)
        {
            throw new Exception("Problem with save to mongo.");
        }
        return result.IsSuccessful;
    }

    private int PrepareConcurrentTasks(MongoIndexSynchronizerOptions options)
    {
        // Example: AllowConcurrency false, or ConcurrencyCount 0, gives 1 task; true with 4 gives
        // 4. This keeps a non-positive count from reaching the pool.
        if (!options.AllowConcurrency || options.ConcurrencyCount < 1)
        {
            return 1;
        }

        return options.ConcurrencyCount;
    }
}
