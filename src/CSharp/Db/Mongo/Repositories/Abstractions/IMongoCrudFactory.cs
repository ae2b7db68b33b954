/*
 * Declares how callers obtain typed CRUD repositories, raw driver collections and the database.
 * Every collection getter takes an optional collection name. GetOrCreate is asynchronous, unlike
 * Get.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoCrudFactory
{
    IMongoCrudRepository<TEntity> Get<TEntity>(string? collectionName = null)
        where TEntity : class, IDataType<ObjectId>;

    Task<IMongoCrudRepository<TEntity>> GetOrCreate<TEntity>(string? collectionName = null)
        where TEntity : class, IDataType<ObjectId>;

    IMongoCollection<T> GetCollection<T>(string? collectionName = null);

    IMongoDatabase GetDatabase();
}
