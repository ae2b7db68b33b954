/*
 * Declares index creation on a raw driver collection. The forms are: a single field chosen by
 * expression or by name, compound over several expressions, TTL with an expiry span, unique, text,
 * and 2d and 2dsphere geospatial. Every method accepts optional MongoIndexParameters.
 */
using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoIndexBuilder
{
    Task CreateIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters = null);

    Task CreateIndexAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        string field,
        MongoIndexParameters? parameters = null);

    /// <summary>
    /// Since fields is a params array after the optional parameters argument, positional callers
    /// must pass parameters first, e.g. CreateCombinedIndexAsync(raw, null, x =&gt; x.A, x =&gt;
    /// x.B).
    /// </summary>
    Task CreateCombinedIndexAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        MongoIndexParameters? parameters = null,
        params Expression<Func<TDocument, object>>[] fields);

    Task CreateTtlIndexAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, object>> field,
        TimeSpan expireAfter,
        MongoIndexParameters? parameters = null);

    Task CreateUniqIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters = null);

    Task CreateTextIndexAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, object>> field,
        MongoIndexParameters? parameters = null);

    Task CreateGeo2DIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters = null);

    Task CreateGeo2DSphereIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters = null);
}
