using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSCharp.Db.Mongo.Repositories.Interfaces;

/// <summary>
/// Represents the interface for create repository in MongoDB.
/// </summary>
public interface IMongoCreateRepository<T>
        where T : IDataType<ObjectId>
{
    /// <summary>
    /// Every entity type handled here is keyed by a BSON ObjectId, as the IDataType&lt;ObjectId&gt;
    /// constraint requires.
    /// </summary>
    T Add(T entity);
    IEnumerable<T> Add(IEnumerable<T> entities);

    Task<T> AddAsync(T entity);
    /// <summary>
    /// The async forms mirror the blocking overloads, returning the same results wrapped in a Task.
    /// </summary>
    Task<IEnumerable<T>> AddAsync(IEnumerable<T> entities);
}
