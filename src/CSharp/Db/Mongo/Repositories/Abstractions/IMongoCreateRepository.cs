/*
 * Declares asynchronous insertion of one or several ObjectId-keyed entities, returning them.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoCreateRepository<T>
    where T : IDataType<ObjectId>
{
    Task<T> AddAsync(T entity);

    Task<IEnumerable<T>> AddAsync(IEnumerable<T> entities);
}
