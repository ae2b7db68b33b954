/*
 * Hands out typed repositories, raw driver collections and the database. Get requires a
 * reference-type entity keyed by ObjectId, while GetCollection accepts any T.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSCharp.Db.Mongo.Repositories.Interfaces;

public interface IMongoCrudFactory
{
    IMongoCrudRepository<TEntity> Get<TEntity>()
        where TEntity : class, IDataType<ObjectId>;
    IMongoCrudRepository<TEntity> Get<TEntity>(string collectionName)
        where TEntity : class, IDataType<ObjectId>;

    IMongoCollection<T> GetCollection<T>();
    IMongoCollection<T> GetCollection<T>(string collectionName);

    IMongoDatabase GetDatabase();
}
