/*
 * Declares the read side of a repository over ObjectId-keyed entities: lookups by id or predicate,
 * filtered sequences, a keyed map, counts and existence checks. It also exposes the driver's
 * collection and LINQ queryable directly. Predicates are expression trees, while the map's key
 * selector is a plain delegate. Every lookup, filter, map, count and check has an async twin, but
 * TryFind, RawCollection and LikeQuery do not.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSCharp.Db.Mongo.Repositories.Interfaces;

/// <summary>
/// Represents the interface for read repository in MongoDB.
/// </summary>
public interface IMongoReadRepository<T>
        where T : IDataType<ObjectId>
{
    IMongoCollection<T> RawCollection { get; }

    IMongoQueryable<T> LikeQuery();

    T Find(ObjectId id);
    T Find(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// The bool result and the out entity go together; this pair has no async form because C# does
    /// not allow out parameters on async methods.
    /// </summary>
    bool TryFind(ObjectId id, out T entity);
    bool TryFind(Expression<Func<T, bool>> predicate, out T entity);

    IEnumerable<T> Where(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// The key selector is a compiled Func rather than an expression, so keys are computed in
    /// memory. Despite the name, the result is a SortedDictionary, which is kept ordered by key.
    /// </summary>
    SortedDictionary<TKey, T> ToHashMap<TKey>(Func<T, TKey> keySelector);

    long Count();
    long Count(Expression<Func<T, bool>> predicate);

    bool All(Expression<Func<T, bool>> predicate);
    bool Any(Expression<Func<T, bool>> predicate);

    bool IsExist(ObjectId id);
    bool IsExist(Expression<Func<T, bool>> predicate);

    #region Async Methods

    Task<T> FindAsync(ObjectId id);
    Task<T> FindAsync(Expression<Func<T, bool>> predicate);

    Task<IEnumerable<T>> WhereAsync(Expression<Func<T, bool>> predicate);

    Task<SortedDictionary<TKey, T>> ToHashMapAsync<TKey>(Func<T, TKey> keySelector);

    Task<long> CountAsync();
    Task<long> CountAsync(Expression<Func<T, bool>> predicate);

    Task<bool> AllAsync(Expression<Func<T, bool>> predicate);
    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate);

    Task<bool> IsExistAsync(ObjectId id);
    Task<bool> IsExistAsync(Expression<Func<T, bool>> predicate);

    #endregion
}
