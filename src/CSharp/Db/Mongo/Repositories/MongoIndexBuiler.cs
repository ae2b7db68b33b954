/*
 * Creates single MongoDB indexes, one per call. Each interface method builds an ascending, text or
 * 2dsphere key and an options object carrying the index name. It then turns the optional
 * parameters into per-call create options and passes everything to CreateIndexesAsync. That helper
 * needs a non-blank name and creates the index. If the server rejects the create with an options
 * conflict, it drops any existing index whose name or key specification matches and creates the
 * index again.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories
{
    internal sealed class MongoIndexBuiler : IMongoIndexBuiler
    {
        async Task IMongoIndexBuiler.CreateIndexAsync<TDocument, TField>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, TField>> field,
            MongoIndexParameters parameters)
        {
            // The lambda is wrapped in a field definition so that BuildIndexName can read its
            // expression text and turn it into the index name.
            var definition = new ExpressionFieldDefinition<TDocument, TField>(field);
            var key = Builders<TDocument>.IndexKeys.Ascending(definition);
            var options = new CreateIndexOptions<TDocument>
            {
                Name = BuildIndexName(definition)
            };

            await CreateIndexesAsync(raw, key, options, PrepareIndexOptions(parameters));
        }

        async Task IMongoIndexBuiler.CreateIndexAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            string field,
            MongoIndexParameters parameters)
        {
            // The name is the field string as given. So "Name" here produces the same index name
            // that the expression overload derives from x => x.Name.
            var key = Builders<TDocument>.IndexKeys.Ascending(field);
            var options = new CreateIndexOptions<TDocument>
            {
                Name = field
            };

            await CreateIndexesAsync(raw, key, options, PrepareIndexOptions(parameters));
        }

        async Task IMongoIndexBuiler.CreateTtlIndexAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, object>> field,
            TimeSpan expireAfter,
            MongoIndexParameters parameters)
        {
            // Every TTL index gets the fixed name TTL. Calling this again with a different field
            // reuses that name rather than adding a second index.
            var key = Builders<TDocument>.IndexKeys.Ascending(field);
            var options = new CreateIndexOptions<TDocument>
            {
                Name = nameof(RepositoryIndexes.TTL),
                ExpireAfter = expireAfter
            };

            await CreateIndexesAsync(raw, key, options, PrepareIndexOptions(parameters));
        }

        async Task IMongoIndexBuiler.CreateUniqIndexAsync<TDocument, TField>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, TField>> field,
            MongoIndexParameters parameters)
        {
            var definition = new ExpressionFieldDefinition<TDocument, TField>(field);
            var key = Builders<TDocument>.IndexKeys.Ascending(definition);
            var options = new CreateIndexOptions<TDocument>
            {
                Name = BuildIndexName(definition),
                Unique = true
            };

            await CreateIndexesAsync(raw, key, options, PrepareIndexOptions(parameters));
        }

        async Task IMongoIndexBuiler.CreateTextIndexAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, object>> field,
            MongoIndexParameters parameters)
        {
            // The text index always has the fixed name Search and has Russian set as its default
            // language for stemming and stop words.
            var key = Builders<TDocument>.IndexKeys.Text(field);
            var options = new CreateIndexOptions<TDocument>
            {
                Name = nameof(RepositoryIndexes.Search),
                DefaultLanguage = "russian"
            };

            await CreateIndexesAsync(raw, key, options, PrepareIndexOptions(parameters));
        }

        async Task IMongoIndexBuiler.CreateGeo2DSphereIndexAsync<TDocument, TField>(
            IMongoCollection<TDocument> raw,
            Expression<Func<TDocument, TField>> field,
            MongoIndexParameters parameters)
        {
            var definition = new ExpressionFieldDefinition<TDocument, TField>(field);
            // The index uses a 2dsphere key, so the field must hold GeoJSON or legacy coordinate
            // pairs that the server accepts for spherical queries.
            var key = Builders<TDocument>.IndexKeys.Geo2DSphere(definition);
            var options = new CreateIndexOptions<TDocument>
            {
                Name = BuildIndexName(definition)
            };

            await CreateIndexesAsync(raw, key, options, PrepareIndexOptions(parameters));
        }

        private static string BuildIndexName<TDocument, TField>(
            ExpressionFieldDefinition<TDocument, TField> definition)
        {
            // For x => x.Address.City the text is "x => x.Address.City". Cutting after the first
            // dot gives "Address.City", which keeps nested paths dotted. If the text has no dot,
            // IndexOf returns -1 and the whole text becomes the name.
            string expression = definition.Expression.ToString();
            return expression.Substring(expression.IndexOf('.') + 1);
        }


        private static CreateOneIndexOptions PrepareIndexOptions(MongoIndexParameters parameters)
        {
            // A null result leaves commit quorum and max time to the driver defaults.
            if (parameters == null)
            {
                return null;
            }

            return new CreateOneIndexOptions
            {
                CommitQuorum = CreateIndexCommitQuorum.Create(parameters.CommitQuorum),
                MaxTime = parameters.MaxTime,
            };
        }

        private static async Task CreateIndexesAsync<TDocument>(
            IMongoCollection<TDocument> raw,
            IndexKeysDefinition<TDocument> keys,
            CreateIndexOptions options = null,
            CreateOneIndexOptions oneOptions = null)
        {
            // A name is required because the conflict handling below finds the index to drop by
            // this name as well as by its keys.
            if (string.IsNullOrWhiteSpace(options?.Name))
            {
                throw new ArgumentException("Need pass index Name.");
            }
            var index = new CreateIndexModel<TDocument>(keys, options);

            try
            {
                await raw.Indexes.CreateOneAsync(index, oneOptions);
            }
            catch (MongoCommandException e)
            {
                // Code 85 is the server's index-options conflict; on it the index on the same keys,
                // or under the same name, is dropped before the single retry.
                if (85 == e.Code)
                {
                    // The key definition is rendered to BSON so it can be compared with the "key"
                    // document of each listed index.
                    var rendered = keys.Render(new RenderArgs<TDocument>(raw.DocumentSerializer, raw.Settings.SerializerRegistry));
                    // The index list is fully loaded before the loop, so dropping entries inside
                    // the loop does not disturb the loop.
                    foreach (var existing in await (await raw.Indexes.ListAsync()).ToListAsync())
                    {
                        // BsonValue equality compares values, so the key documents must match
                        // field for field and in the same order.
                        if (existing["name"] == options.Name || existing["key"] == rendered)
                        {
                            await raw.Indexes.DropOneAsync(existing["name"].AsString);
                        }
                    }
                }

                // This second create runs after any command exception. For codes other than 85
                // nothing is dropped first. Any error from this attempt goes to the caller.
                await raw.Indexes.CreateOneAsync(index, oneOptions);
            }
        }
    }
}
