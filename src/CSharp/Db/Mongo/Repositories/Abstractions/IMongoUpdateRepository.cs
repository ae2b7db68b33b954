/*
 * Declares updates to one entity found by id, each returning the entity, plus one predicate-based
 * update returning a sequence. A patch can be an Action, a Func returning bool or UpdateResult, or
 * a list of IUpdateContainer, optionally with PropertyBindings. The TEntityPart overloads use a
 * selector to aim the patch at a class-typed part of the entity, with bindings typed for that
 * part.
 */
using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial.Abstractions;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoUpdateRepository<TEntity>
    where TEntity : IDataType<ObjectId>
{
    Task<TEntity> UpdateAsync(ObjectId id, Action<TEntity> patch);

    Task<TEntity> UpdateAsync(ObjectId id, Func<TEntity, bool> patch);

    Task<TEntity> UpdateAsync(ObjectId id, Func<TEntity, UpdateResult<TEntity>> patch);

    Task<TEntity> UpdateAsync<TEntityPart>(
        ObjectId id,
        Func<TEntity, TEntityPart> selector,
        Func<TEntityPart, UpdateResult<TEntityPart>> patch)
        where TEntityPart : class;

    Task<TEntity> UpdateAsync(ObjectId id, IEnumerable<IUpdateContainer> updates);

    Task<TEntity> UpdateAsync<TEntityPart>(
        ObjectId id,
        Func<TEntity, TEntityPart> selector,
        IEnumerable<IUpdateContainer> updates)
        where TEntityPart : class;

    Task<TEntity> UpdateAsync(
        ObjectId id,
        IEnumerable<IUpdateContainer> updates,
        PropertyBindings<TEntity> bindings);

    Task<TEntity> UpdateAsync<TEntityPart>(
        ObjectId id,
        Func<TEntity, TEntityPart> selector,
        IEnumerable<IUpdateContainer> updates,
        PropertyBindings<TEntityPart> bindings)
        where TEntityPart : class;

    Task<IEnumerable<TEntity>> UpdateAsync(
        Expression<Func<TEntity, bool>> predicate,
        Action<TEntity> patch);
}
