/*
 * Joins the create, read, update and delete repositories into one interface for records keyed by
 * ObjectId.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoCrudRepository<T>
    : IMongoCreateRepository<T>, IMongoReadRepository<T>, IMongoUpdateRepository<T>, IMongoDeleteRepository<T>
    where T : IDataType<ObjectId>
{
}
