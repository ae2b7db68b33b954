using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions
{
    /// <summary>
    /// Builds indexes on a collection, one index per call. Each method derives the index name
    /// itself and then creates the index. On an index-options conflict, the conflicting index is
    /// dropped and the index is created again. Parameters are optional, and when
    /// null the driver's commit and timeout defaults apply.
    /// </summary>
    public interface IMongoIndexBuiler
    {
        Task CreateIndexAsync<TDocument, TField>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, TField>> field,
            MongoIndexParameters parameters = null);

        Task CreateIndexAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            string field,
            MongoIndexParameters parameters = null);

        /// <summary>
        /// expireAfter is counted from the date value stored in the field.
        /// </summary>
        Task CreateTtlIndexAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, object>> field,
            TimeSpan expireAfter,
            MongoIndexParameters parameters = null);

        Task CreateUniqIndexAsync<TDocument, TField>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, TField>> field,
            MongoIndexParameters parameters = null);

        Task CreateTextIndexAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, object>> field,
            MongoIndexParameters parameters = null);

        Task CreateGeo2DSphereIndexAsync<TDocument, TField>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, TField>> field,
            MongoIndexParameters parameters = null);
    }
}
