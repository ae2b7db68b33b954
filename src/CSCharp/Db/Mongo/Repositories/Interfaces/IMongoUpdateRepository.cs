/*
 * Declares updates to one root entity identified by ObjectId, each returning T, in three styles: a
 * code patch, a list of IUpdateContainer instructions, or instructions plus PropertyBindings. Each
 * style has a generic form whose selector narrows the work to a part E of the root. A predicate
 * overload covers many entities, and all nine overloads have Task-returning twins.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial.Abstractions;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSCharp.Db.Mongo.Repositories.Interfaces;

/// <summary>
/// Represents the interface for update repository in MongoDB.
/// </summary>
public interface IMongoUpdateRepository<T>
        where T : IDataType<ObjectId>
{
    #region Update Single Root

    T Update(
        ObjectId id,
        Action<T> patch
    );

    /// <summary>
    /// Same as the Action form, but the patch hands a bool back to the repository.
    /// </summary>
    T Update(
        ObjectId id,
        Func<T, bool> patch
    );

    /// <summary>
    /// Here the patch returns an UpdateResult&lt;T&gt; instead of void or bool.
    /// </summary>
    T Update(
        ObjectId id,
        Func<T, UpdateResult<T>> patch
    );

    /// <summary>
    /// The selector maps the root to a part E, and the patch receives and reports on E only; the
    /// caller still gets the whole root T back.
    /// </summary>
    T Update<E>(
        ObjectId id,
        Func<T, E> selector,
        Func<E, UpdateResult<E>> patch
    );

    #endregion
    #region Update Single Root By Instructions (Updates)

    T Update(
        ObjectId id,
        IEnumerable<IUpdateContainer> updates
    );
    T Update<E>(
        ObjectId id,
        Func<T, E> selector,
        IEnumerable<IUpdateContainer> updates
    );

    #endregion
    #region Update Single Root By Instructions (Updates & Bindings)

    /// <summary>
    /// The bindings are typed on whatever the instructions target, so the generic form below takes
    /// PropertyBindings&lt;E&gt;.
    /// </summary>
    T Update(
        ObjectId id,
        IEnumerable<IUpdateContainer> updates,
        PropertyBindings<T> bindings
    );
    T Update<E>(
        ObjectId id,
        Func<T, E> selector,
        IEnumerable<IUpdateContainer> updates,
        PropertyBindings<E> bindings
    );

    #endregion

    /// <summary>
    /// Unlike the id overloads, this one matches by an expression-tree predicate, accepts only an
    /// Action patch and returns a sequence rather than one entity.
    /// </summary>
    IEnumerable<T> Update(
        Expression<Func<T, bool>> predicate,
        Action<T> patch
    );

    #region Async Methods

    Task<T> UpdateAsync(
        ObjectId id,
        Action<T> patch
    );

    Task<T> UpdateAsync(
        ObjectId id,
        Func<T, bool> patch
    );

    Task<T> UpdateAsync(
        ObjectId id,
        Func<T, UpdateResult<T>> patch
    );

    Task<T> UpdateAsync<E>(
        ObjectId id,
        Func<T, E> selector,
        Func<E, UpdateResult<E>> patch
    );

    #endregion
    #region Async Update Single Root By Instructions (Updates)

    Task<T> UpdateAsync(
        ObjectId id,
        IEnumerable<IUpdateContainer> updates
    );
    Task<T> UpdateAsync<E>(
        ObjectId id,
        Func<T, E> selector,
        IEnumerable<IUpdateContainer> updates
    );

    #endregion
    #region Async Update Single Root By Instructions (Updates & Bindings)

    Task<T> UpdateAsync(
        ObjectId id,
        IEnumerable<IUpdateContainer> updates,
        PropertyBindings<T> bindings
    );
    Task<T> UpdateAsync<E>(
        ObjectId id,
        Func<T, E> selector,
        IEnumerable<IUpdateContainer> updates,
        PropertyBindings<E> bindings
    );

    #endregion

    /// <summary>
    /// Async twin of the predicate overload; the async section mirrors the synchronous overloads
    /// one for one.
    /// </summary>
    Task<IEnumerable<T>> UpdateAsync(
        Expression<Func<T, bool>> predicate,
        Action<T> patch
    );
}
