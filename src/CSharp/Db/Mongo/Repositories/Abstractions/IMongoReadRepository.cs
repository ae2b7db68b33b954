/*
 * Declares read access to ObjectId-keyed entities. It offers the raw collection and a queryable,
 * single lookups that may return null, filtered lists, a keyed dictionary, counts, All and Any
 * tests, and existence checks.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoReadRepository<T>
    where T : IDataType<ObjectId>
{
    IMongoCollection<T> RawCollection { get; }

    IQueryable<T> LikeQuery();

    Task<T?> FindAsync(ObjectId id);

    Task<T?> FindAsync(Expression<Func<T, bool>> predicate);

    Task<IReadOnlyCollection<T>> WhereAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// keySelector is a plain Func rather than an Expression, so it cannot become a server query
    /// and runs on entities already loaded; TKey is notnull because dictionary keys cannot be null.
    /// </summary>
    Task<IReadOnlyDictionary<TKey, T>> ToHashMapAsync<TKey>(Func<T, TKey> keySelector)
        where TKey : notnull;

    Task<long> CountAsync();

    Task<long> CountAsync(Expression<Func<T, bool>> predicate);

    Task<bool> AllAsync(Expression<Func<T, bool>> predicate);

    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate);

    Task<bool> IsExistAsync(ObjectId id);

    Task<bool> IsExistAsync(Expression<Func<T, bool>> predicate);
}
