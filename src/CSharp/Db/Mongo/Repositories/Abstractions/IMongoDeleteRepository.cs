/*
 * Declares deletion of ObjectId-keyed entities by entity, id, predicate, or batches of entities or
 * ids; each overload reports its outcome as a bool.
 */
using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoDeleteRepository<T>
    where T : IDataType<ObjectId>
{
    Task<bool> DeleteAsync(T entity);

    Task<bool> DeleteAsync(ObjectId id);

    Task<bool> DeleteAsync(Expression<Func<T, bool>> predicate);

    Task<bool> DeleteAsync(IEnumerable<T> entities);

    Task<bool> DeleteAsync(IEnumerable<ObjectId> ids);
}
