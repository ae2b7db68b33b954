/*
 * Declares deletion of ObjectId-keyed entities by entity, by id, by predicate, or by a batch of
 * entities or ids. Each of the five overloads returns a bool and has a Task-returning twin.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSCharp.Db.Mongo.Repositories.Interfaces;

/// <summary>
/// Represents the interface for delete repository in MongoDB.
/// </summary>
public interface IMongoDeleteRepository<T>
        where T : IDataType<ObjectId>
{
    bool Delete(T entity);

    bool Delete(ObjectId id);

    /// <summary>
    /// The predicate is an expression tree rather than a delegate, so it can be translated into a
    /// server-side filter.
    /// </summary>
    bool Delete(Expression<Func<T, bool>> predicate);

    bool Delete(IEnumerable<T> entities);

    bool Delete(IEnumerable<ObjectId> ids);

    #region Async Methods

    Task<bool> DeleteAsync(T entity);

    Task<bool> DeleteAsync(ObjectId id);

    Task<bool> DeleteAsync(Expression<Func<T, bool>> predicate);

    Task<bool> DeleteAsync(IEnumerable<T> entities);

    Task<bool> DeleteAsync(IEnumerable<ObjectId> ids);

    #endregion
}
