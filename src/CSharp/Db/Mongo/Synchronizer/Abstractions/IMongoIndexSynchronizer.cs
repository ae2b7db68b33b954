using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Models;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Abstractions;

public interface IMongoIndexSynchronizer<TDocument>
    where TDocument : class, IDataType<ObjectId>
{
    /// <summary>
    /// Records present in updates but sharing a key each produce their own upsert operation.
    /// </summary>
    Task UpdateAsync<TKey>(
        IEnumerable<TDocument> updates,
        Expression<Func<TDocument, TKey>> keySelector,
        MongoIndexSynchronizerOptions options);
    
    /// <summary>
    /// Single-record overload; with any policy other than Ignore, stored records with a different
    /// key are removed or soft-removed.
    /// </summary>
    public Task UpdateAsync<TKey>(
        TDocument update,
        Expression<Func<TDocument, TKey>> keySelector,
        MongoIndexSynchronizerOptions options)
    {
        return UpdateAsync(new[] { update }, keySelector, options);
    }
}
