using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Abstractions.Db;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer;

/// <summary>
/// Repositorio para ejecutar operaciones en la colección durante la sincronización
/// </summary>
/// <typeparam name="TDocument">Tipo del documento a manipular</typeparam>
sealed class MongoIndexRepository<TDocument> : IMongoIndexRepository<TDocument> where TDocument : class, IDataType<ObjectId>
{
    /// <summary>
    /// Campos que se omitirán a la hora de <b>realizar el método <see cref="IMongoIndexRepository{TDocument}.BuildUpdateOperation"/>"</b>
    /// </summary>
    static readonly IReadOnlyList<string> _fieldsForIgnoringWithinUpdate = (new string[] { "Id", "_id", "_t" });

    /// <summary>
    /// Repositorio de operaciones para documentos en MongoDB
    /// </summary>
    readonly IMongoCrudRepository<TDocument> _repository;

    /// <summary>
    /// Logger
    /// </summary>
    readonly ILogger<MongoIndexRepository<TDocument>> _logger;

    /// <summary>
    ///   Constructor de <see cref="MongoIndexRepository{TDocument}"/>
    /// </summary>
    /// <param name="factory">Factory de repositorios CRUD de documentos en MongoDB</param>
    /// <param name="logger">Logger</param>
    public MongoIndexRepository(IMongoCrudFactory factory, ILogger<MongoIndexRepository<TDocument>> logger)
    {
        // The repository is resolved once from the factory and reused for every operation on this
        // instance.
        _repository = factory.Get<TDocument>();
        _logger = logger;
    }

    /// <inheritdoc/>
    async Task<IReadOnlyCollection<TKey>> IMongoIndexRepository<TDocument>.GetKeyValuesAsync<TKey>(
        Expression<Func<TDocument, TKey>> keySelector,
        bool useSoftRemoval)
    {
        // With soft removal, documents already flagged as deleted are left out, so their keys look
        // absent to the caller.
        var filter = useSoftRemoval
            ? Builders<TDocument>.Filter.Eq(e => e.Deleted, false)
            : Builders<TDocument>.Filter.Empty;

        var projection =
            new ProjectionDefinitionBuilder<TDocument>()
            .Expression(keySelector);

        return await _repository.RawCollection
            .Find(filter)
            .Project(projection)
            .ToListAsync();
    }

    /// <inheritdoc/>
    WriteModel<TDocument> IMongoIndexRepository<TDocument>.BuildUpdateOperation<TKey>(
        TDocument document,
        TKey key,
        Expression<Func<TDocument, TKey>> keySelector)
    {
        var filter = Builders<TDocument>.Filter.Eq(keySelector, key);

        // Id, _id and the type discriminator are stripped from the update so that $set never tries
        // to change the immutable _id. A document that gets inserted by the upsert then receives a
        // new _id from the server.
        var update = BuildUpdate(document, _fieldsForIgnoringWithinUpdate);
        var updateDefinitions = new BsonDocument("$set", update);

        // Upsert inserts the document when no match exists for the key. Only the first match is
        // updated when the key is not unique.
        return new UpdateOneModel<TDocument>(filter, updateDefinitions) { IsUpsert = true };
    }

    /// <inheritdoc/>
    WriteModel<TDocument> IMongoIndexRepository<TDocument>.BuildRemoveOperation<TKey>(
        TKey key,
        Expression<Func<TDocument, TKey>> keySelector,
        bool useSoftRemoval)
    {
        var filter = Builders<TDocument>.Filter.Eq(keySelector, key);

        // A hard removal deletes the first document that matches the key.
        if(useSoftRemoval == false)
            return new DeleteOneModel<TDocument>(filter);

        var update = Builders<TDocument>.Update
            .Set(e => e.Deleted, true)
            .Set(e => e.DeletedAt, DateTimeOffset.UtcNow);

        // No upsert here, so a soft removal of a key that is not stored changes nothing.
        return new UpdateOneModel<TDocument>(filter, update);
    }

    /// <inheritdoc/>
    async Task<BulkWriteResult<TDocument>> IMongoIndexRepository<TDocument>.BulkExecuteAsync(
        IEnumerable<WriteModel<TDocument>> operations)
    {
        try
        {
            // Ordered execution stops at the first failing operation, and the operations before it
            // stay applied.
            var bulkWriteOptions = new BulkWriteOptions { IsOrdered = true };

            return await _repository.RawCollection
                .BulkWriteAsync(operations, bulkWriteOptions);
        }
        catch (Exception err)
        {
            // Failures are only logged and not rethrown, so callers must handle a null result.
            _logger.LogError(err, "Fail applying operations to Mongo.");
        }

        return default;
    }

    #region Private Auxiliar Methods

    /// <summary>
    /// Serializa el documento y omite los campos indicados para construir la actualización
    /// </summary>
    /// <param name="document">Documento a serializar</param>
    /// <param name="ignores">Campos que se omitirán</param>
    BsonDocument BuildUpdate(TDocument document, IEnumerable<string> ignores)
    {
        var update = new BsonDocument();

        using (var writer = new BsonDocumentWriter(update))
        {
            // Serializing with the document's runtime type includes the timestamps and the
            // deletion fields in the $set, so an upsert can overwrite Deleted and DeletedAt.
            BsonSerializer.Serialize(writer, document, null);

            foreach (var ignore in ignores)
                update.Remove(ignore);

            return update;
        }
    }

    #endregion Private Auxiliar Methods
}
