/*
 * Stores and queries entities keyed by ObjectId in one Mongo collection, covering create, read,
 * update and delete through explicit interface members. Because explicit members can't be called
 * through this directly, every overload reaches the others through self, so most calls chain into
 * a few core methods. Reads use either the driver's Find cursor or its LINQ queryable. Each update
 * loads a document, runs a patch on it in memory and replaces the whole document, and each delete
 * ends in one id-based DeleteMany.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;
using Cyvatra.Libraries.CSharp.Updates.Partial.Abstractions;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories;

public class MongoCrudRepository<TEntity>
    : IMongoCrudRepository<TEntity>
    where TEntity : class, IDataType<ObjectId>
{
    private readonly IMongoCollection<TEntity> _raw;
    /// <summary>
    /// Holds this instance typed as the combined interface, which is what lets one explicit
    /// implementation call another overload without casting.
    /// </summary>
    private readonly IMongoCrudRepository<TEntity> self;
    
    public MongoCrudRepository(IMongoCollection<TEntity> collection)
    {
        _raw = collection;
        self = this;
    }

    #region So it begins. Create.

    async Task<TEntity> IMongoCreateRepository<TEntity>.AddAsync(TEntity entity)
    {
        // Wraps the one entity in a single-element array so that it goes through the batch insert,
        // then hands back the same instance the caller passed in.
        await self.AddAsync(new[] { entity });
        return entity;
    }

    async Task<IEnumerable<TEntity>> IMongoCreateRepository<TEntity>.AddAsync(IEnumerable<TEntity> entities)
    {
        await _raw.InsertManyAsync(entities);
        // Returns the caller's own sequence rather than re-reading anything from the database.
        return entities;
    }

    #endregion
    
    #region Here comes the sun. Read.

    IMongoCollection<TEntity> IMongoReadRepository<TEntity>.RawCollection => _raw;

    IQueryable<TEntity> IMongoReadRepository<TEntity>.LikeQuery()
    {
        return _raw.AsQueryable();
    }

    async Task<TEntity?> IMongoReadRepository<TEntity>.FindAsync(ObjectId id)
    {
        // The cursor's FirstOrDefaultAsync yields null when no document has this id.
        return await (await _raw.FindAsync(s => s.Id == id)).FirstOrDefaultAsync();
    }

    async Task<TEntity?> IMongoReadRepository<TEntity>.FindAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await (await _raw.FindAsync(predicate)).FirstOrDefaultAsync();
    }

    async Task<IReadOnlyCollection<TEntity>> IMongoReadRepository<TEntity>.WhereAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await (await _raw.FindAsync(predicate)).ToListAsync();
    }

    async Task<IReadOnlyDictionary<TKey, TEntity>> IMongoReadRepository<TEntity>.ToHashMapAsync<TKey>(Func<TEntity, TKey> keySelector)
    {
        // The always-true filter loads the whole collection into memory, and ToDictionary throws
        // if two entities produce the same key.
        var entities = await self.WhereAsync(e => true);
        return entities.ToDictionary(keySelector, e => e);
    }

    Task<long> IMongoReadRepository<TEntity>.CountAsync()
    {
        // The count runs on the server through the LINQ provider, not over loaded entities.
        return self.LikeQuery().LongCountAsync();
    }

    Task<long> IMongoReadRepository<TEntity>.CountAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return self.LikeQuery().LongCountAsync(predicate);
    }

    async Task<bool> IMongoReadRepository<TEntity>.AllAsync(Expression<Func<TEntity, bool>> predicate)
    {
        // Every entity matches exactly when none fails the predicate, which the Mongo queryable
        // can answer.
        var fails = Expression.Lambda<Func<TEntity, bool>>(Expression.Not(predicate.Body), predicate.Parameters);
        // For example, x => x.Age > 18 becomes x => !(x.Age > 18). On an empty collection AnyAsync
        // is false, so this returns true.
        return !await self.AnyAsync(fails);
    }

    Task<bool> IMongoReadRepository<TEntity>.AnyAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return self.LikeQuery().AnyAsync(predicate);
    }

    Task<bool> IMongoReadRepository<TEntity>.IsExistAsync(ObjectId id)
    {
        return self.IsExistAsync(e => e.Id == id);
    }

    Task<bool> IMongoReadRepository<TEntity>.IsExistAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return self.AnyAsync(predicate);
    }

    #endregion

    #region Like a Hurricane. Update.

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync(ObjectId id, Action<TEntity> patch)
    {
        // The plain action is wrapped so that it always reports a change, which means the entity
        // is always written back.
        return self.UpdateAsync(id, update =>
        {
            patch(update);
            return true;
        });
    }

    async Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync(ObjectId id, Func<TEntity, bool> patch)
    {
        // This is the core update. A missing id gives null, and a false from the patch returns the
        // entity as it stands in memory, possibly already changed, without writing it.
        var entity = await self.FindAsync(id);
        if (entity == null) return null;
        if (!patch(entity)) return entity;
        await _raw.ReplaceOneAsync(s => s.Id == id, entity);
        return entity;
    }

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync(ObjectId id, Func<TEntity, UpdateResult<TEntity>> patch)
    {
        // The bool conversion of the patch's result decides whether the replace happens.
        return self.UpdateAsync(id, update => (bool)patch(update));
    }

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync<TEntityPart>(ObjectId id, Func<TEntity, TEntityPart> selector, Func<TEntityPart, UpdateResult<TEntityPart>> patch)
    {
        return self.UpdateAsync(id, update =>
        {
            // The patch works on the selected part of the loaded entity. Changes reach the
            // replaced document only when that part is a reference into it; a value-type part is a
            // copy.
            var part = selector(update);
            return (bool)patch(part);
        });
    }

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync(ObjectId id, IEnumerable<IUpdateContainer> updates)
    {
        // The function built from the containers then follows the same find, patch and replace
        // path.
        var update = PartialUpdater.UpdateFunc<TEntity>(updates);
        return self.UpdateAsync(id, update);
    }

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync<TEntityPart>(ObjectId id, Func<TEntity, TEntityPart> selector, IEnumerable<IUpdateContainer> updates)
    {
        var update = PartialUpdater.UpdateFunc<TEntityPart>(updates);
        return self.UpdateAsync(id, selector, update);
    }

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync(ObjectId id, IEnumerable<IUpdateContainer> updates, PropertyBindings<TEntity> bindings)
    {
        var update = PartialUpdater.UpdateFunc(updates, bindings);
        return self.UpdateAsync(id, update);
    }

    Task<TEntity?> IMongoUpdateRepository<TEntity>.UpdateAsync<TEntityPart>(ObjectId id, Func<TEntity, TEntityPart> selector, IEnumerable<IUpdateContainer> updates, PropertyBindings<TEntityPart> bindings)
    {
        var update = PartialUpdater.UpdateFunc(updates, bindings);
        return self.UpdateAsync(id, selector, update);
    }

    async Task<IEnumerable<TEntity>> IMongoUpdateRepository<TEntity>.UpdateAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> patch)
    {
        // Every match is loaded first, then each one is patched and replaced with its own call.
        // All matches are returned, whatever the patch did to them.
        var entities = await self.WhereAsync(predicate);

        foreach (var entity in entities)
        {
            patch(entity);
            await _raw.ReplaceOneAsync(e => e.Id == entity.Id, entity);
        }

        return entities;
    }
    
    #endregion

    #region Every Breath You Take. Delete.

    Task<bool> IMongoDeleteRepository<TEntity>.DeleteAsync(TEntity entity)
    {
        // Only the entity's Id is used, so its other fields don't affect which document is
        // removed.
        return self.DeleteAsync(entity.Id);
    }

    Task<bool> IMongoDeleteRepository<TEntity>.DeleteAsync(ObjectId id)
    {
        return self.DeleteAsync(new[] { id });
    }

    async Task<bool> IMongoDeleteRepository<TEntity>.DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        // Matches are found first and then deleted by their ids.
        var entities = await self.WhereAsync(predicate);
        return await self.DeleteAsync(entities);
    }

    Task<bool> IMongoDeleteRepository<TEntity>.DeleteAsync(IEnumerable<TEntity> entities)
    {
        return self.DeleteAsync(entities.Select(e => e.Id));
    }

    async Task<bool> IMongoDeleteRepository<TEntity>.DeleteAsync(IEnumerable<ObjectId> ids)
    {
        var filter = Builders<TEntity>.Filter.In("Id", ids);
        // The result is true when at least one document was removed, and an empty id list removes
        // nothing and gives false.
        var deletedTotal = await _raw.DeleteManyAsync(filter);
        return deletedTotal.DeletedCount != 0;
    }
    
    #endregion
}
