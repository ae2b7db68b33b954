/*
 * Declares the storage steps for keeping a collection in step with a key set. Callers read the
 * current key values, then build an update or a remove write model per key, then submit the batch
 * through BulkExecuteAsync. The useSoftRemoval flag is given both to the read and to each remove,
 * so the two should agree.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Abstractions;

internal interface IMongoIndexRepository<TDocument>
    where TDocument : class, IDataType<ObjectId>
{
    Task<IReadOnlyCollection<TField>> GetKeyValuesAsync<TField>(
        Expression<Func<TDocument, TField>> keySelector,
        bool useSoftRemoval);

    WriteModel<TDocument> BuildUpdateOperation<TField>(
        TDocument document,
        TField key,
        Expression<Func<TDocument, TField>> keySelector);

    WriteModel<TDocument> BuildRemoveOperation<TField>(
        TField key,
        Expression<Func<TDocument, TField>> keySelector,
        bool useSoftRemoval);

    Task<BulkWriteResult<TDocument>> BulkExecuteAsync(IEnumerable<WriteModel<TDocument>> operations);
}
