/*
 * Creates MongoDB indexes on a collection from lambda field selectors or raw field names. Each
 * interface method picks the key kind (ascending, compound, TTL, unique, text, 2d or 2dsphere) and
 * an index name, then passes both to one shared creation routine. Names come from the selector's
 * text with everything up to the first dot removed, so the same selector yields the same name on
 * every call. Optional parameters become a per-call commit quorum and time limit; without them the
 * driver defaults apply. When the server reports code 85, the clashing index is dropped and
 * creation is tried once more.
 */
using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Cyvatra.Libraries.CSharp.Extensions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories;

internal sealed class MongoIndexBuilder : IMongoIndexBuilder
{
    /// <summary>
    /// The members are explicit interface implementations, so callers reach them only through
    /// IMongoIndexBuilder.
    /// </summary>
    async Task IMongoIndexBuilder.CreateIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters
    )
    {
        // Wrapping the lambda keeps its expression text available to BuildIndexName; the key
        // itself is a single ascending field.
        ExpressionFieldDefinition<TDocument, TField> definition = new(field);
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Ascending(definition);
        CreateIndexOptions<TDocument> options = new() {
            Name = BuildIndexName(definition)
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    /// <summary>
    /// The string overload needs no name derivation: the raw field path is the index name, so
    /// "Address.City" gives an index named "Address.City".
    /// </summary>
    async Task IMongoIndexBuilder.CreateIndexAsync<TDocument>(IMongoCollection<TDocument> raw, string field,
        MongoIndexParameters? parameters)
    {
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Ascending(field);
        CreateIndexOptions<TDocument> options = new() {
            Name = field
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    async Task IMongoIndexBuilder.CreateCombinedIndexAsync<TDocument>(IMongoCollection<TDocument> raw,
        MongoIndexParameters? parameters,
        params Expression<Func<TDocument, object>>[] fields)
    {
        // Rejecting the call here means Combine below is never handed an empty key list.
        if (fields.IsNullOrEmpty())
        {
            throw new ArgumentNullException(nameof(fields), "Values collection for create combined index was null or empty.");
        }

        IEnumerable<ExpressionFieldDefinition<TDocument, object>> definitions = fields.Select(e => new ExpressionFieldDefinition<TDocument, object>(e));
        IEnumerable<IndexKeysDefinition<TDocument>> items = definitions.Select(e => MongoDB.Driver.Builders<TDocument>.IndexKeys.Ascending(e));
        // Combine keeps the params order, and in a compound index that order decides which leading
        // field subsets the index can serve.
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Combine(items);
        // The name joins each field's derived name with underscores, so selectors e => e.Name and
        // e => e.City give "Name_City".
        CreateIndexOptions<TDocument> options = new() {
            Name = BuildIndexName(definitions)
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    async Task IMongoIndexBuilder.CreateTtlIndexAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, object>> field,
        TimeSpan expireAfter,
        MongoIndexParameters? parameters
    )
    {
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Ascending(field);
        // nameof yields the constant "TTL", so every TTL index made here has that name whichever
        // field it covers; documents expire once the date in that field is older than expireAfter.
        CreateIndexOptions<TDocument> options = new() {
            Name = nameof(RepositoryIndexes.TTL),
            ExpireAfter = expireAfter
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    async Task IMongoIndexBuilder.CreateUniqIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters
    )
    {
        ExpressionFieldDefinition<TDocument, TField> definition = new(field);
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Ascending(definition);
        // Unique makes the server refuse inserts or updates that would repeat a value of this
        // field, and index creation fails if duplicates already exist.
        CreateIndexOptions<TDocument> options = new() {
            Name = BuildIndexName(definition),
            Unique = true
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    async Task IMongoIndexBuilder.CreateTextIndexAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, object>> field,
        MongoIndexParameters? parameters
    )
    {
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Text(field);
        // The name is the constant "Search", and the text index stems and drops stop words by
        // Russian rules unless a document names its own language.
        CreateIndexOptions<TDocument> options = new() {
            Name = nameof(RepositoryIndexes.Search), DefaultLanguage = "russian"
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    async Task IMongoIndexBuilder.CreateGeo2DIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters
    )
    {
        ExpressionFieldDefinition<TDocument, TField> definition = new(field);
        // Geo2D builds a flat-plane index for legacy coordinate pairs, while the 2dsphere variant
        // below works on spherical geometry such as GeoJSON.
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Geo2D(definition);
        CreateIndexOptions<TDocument> options = new() {
            Name = BuildIndexName(definition)
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    async Task IMongoIndexBuilder.CreateGeo2DSphereIndexAsync<TDocument, TField>(
        IMongoCollection<TDocument> raw,
        Expression<Func<TDocument, TField>> field,
        MongoIndexParameters? parameters
    )
    {
        ExpressionFieldDefinition<TDocument, TField> definition = new(field);
        IndexKeysDefinition<TDocument> keys = MongoDB.Driver.Builders<TDocument>.IndexKeys.Geo2DSphere(definition);
        CreateIndexOptions<TDocument> options = new() {
            Name = BuildIndexName(definition)
        };

        await CreateIndexesAsync(raw, keys, options, PrepareIndexOptions(parameters));
    }

    /// <summary>
    /// Builds the name of the index based on the given definition.
    /// </summary>
    /// <param name="definition">The definition of the index fields.</param>
    /// <returns>The name of the index.</returns>
    private static string BuildIndexName<TDocument, TField>(ExpressionFieldDefinition<TDocument, TField> definition)
    {
        // For a selector e => e.Address.City the text is "e => e.Address.City"; cutting after the
        // first dot leaves "Address.City". With no dot, IndexOf gives -1 and the whole text is
        // kept.
        string expression = definition.Expression.ToString();
        return expression.Substring(expression.IndexOf('.') + 1);
    }

    /// <summary>
    /// Constructs a name for the index based on multiple field definitions.
    /// </summary>
    /// <param name="definitions">The collection of field definitions.</param>
    /// <typeparam name="TDocument">The type of document.</typeparam>
    /// <typeparam name="TField">The type of field.</typeparam>
    /// <returns>The constructed index name.</returns>
    private static string BuildIndexName<TDocument, TField>(
        IEnumerable<ExpressionFieldDefinition<TDocument, TField>> definitions)
    {
        // Each definition is named by the single-definition overload, keeping compound names in
        // line with single-field ones.
        IEnumerable<string> names = definitions.Select(BuildIndexName);
        return string.Join("_", names);
    }

    private static CreateOneIndexOptions? PrepareIndexOptions(MongoIndexParameters? parameters)
    {
        // A null result lets CreateOneAsync use the driver's default commit quorum and time limit.
        if (parameters is null)
        {
            return null;
        }

        return new CreateOneIndexOptions {
            CommitQuorum = CreateIndexCommitQuorum.Create(parameters.CommitQuorum),
            MaxTime = parameters.MaxTime
        };
    }

    /// <summary>
    /// Shared sink for every index method: the index name is required, since the conflict handling
    /// finds the existing index by it.
    /// </summary>
    private static async Task CreateIndexesAsync<TDocument>(
        IMongoCollection<TDocument> raw,
        IndexKeysDefinition<TDocument> keys,
        CreateIndexOptions? options = default,
        CreateOneIndexOptions? oneOptions = default
    )
    {
        // A null options object also fails here, because options?.Name is then null.
        if (string.IsNullOrWhiteSpace(options?.Name))
        {
            throw new ArgumentException("Need pass index Name.");
        }

        // The model pairs the keys with the options that carry the name and flags such as Unique
        // or ExpireAfter.
        CreateIndexModel<TDocument> index = new(keys, options);

        try
        {
            await raw.Indexes.CreateOneAsync(index, oneOptions);
        }
        catch (MongoCommandException exception)
        {
            // Обработка ошибки 85 (IndexOptionsConflict).
            if (85 == exception.Code)
            {
                // Code 85 is the server's IndexOptionsConflict: an index on the same keys, or under
                // the same name, already exists with different options. Only that index is dropped.
                BsonDocument rendered = keys.Render(new RenderArgs<TDocument>(raw.DocumentSerializer, raw.Settings.SerializerRegistry));
                // Every index on the collection is listed, so an index matching either the name or
                // the rendered key specification is found and dropped.
                foreach (BsonDocument existing in await (await raw.Indexes.ListAsync()).ToListAsync())
                {
                    // The check compares by name or by key document, covering both an old index
                    // under this name and one on the same keys under another name.
                    if (existing["name"] == options.Name || existing["key"] == rendered)
                    {
                        await raw.Indexes.DropOneAsync(existing["name"].AsString);
                    }
                }
            }

            // Creation is tried again after the catch, now that any clashing index has been
            // removed.
            await raw.Indexes.CreateOneAsync(index, oneOptions);
        }
    }
}
