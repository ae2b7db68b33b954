/*
 * Hands out typed CRUD repositories and raw collections for one configured MongoDB database. The
 * constructor lets every registered settings handler adjust the shared settings before any lookup
 * uses them. Each lookup resolves the collection name first, falling back to a name derived from
 * the entity type, then opens the configured database through a client built from the settings.
 * GetOrCreate also makes sure the collection exists on the server before returning its repository.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Driver;
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Cyvatra.Libraries.CSharp.Extensions;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories
{
    public class MongoCrudFactory : IMongoCrudFactory
    {
        #region Readonly & Static members

        private readonly MongoConnectionSettings settings;
        /// <summary>
        /// Holds this instance typed as the interface, so the explicitly implemented interface
        /// methods can call one another.
        /// </summary>
        private readonly IMongoCrudFactory self;

        #endregion

        #region Constructors

        public MongoCrudFactory(MongoConnectionSettings settings, IEnumerable<IMongoConnectionSettingsHandler> handlers)
        {
            this.settings = settings;

            // Each handler receives the same settings object and may change it; with the transient
            // registration used by the extensions, this loop runs again on every resolution
            // against that one shared instance.
            foreach (var handler in handlers)
            {
                handler.Configure(settings);
            }

            this.self = this;
        }

        #endregion

        #region Members of IMongoCrudFactory

        IMongoCrudRepository<TEntity> IMongoCrudFactory.Get<TEntity>(string collectionName)
        {
            // A null, empty or whitespace name is replaced by the entity type's tag; any other
            // name is used unchanged.
            collectionName = GetName<TEntity>(collectionName);

            var collection = self.GetCollection<TEntity>(collectionName);
            return new MongoCrudRepository<TEntity>(collection);
        }

        async Task<IMongoCrudRepository<TEntity>> IMongoCrudFactory.GetOrCreate<TEntity>(string collectionName)
        {
            var collection = self.Get<TEntity>(collectionName);
            // The raw argument is passed on, and the helper resolves it the same way again, so the
            // collection it creates is the one the repository points at.
            await InitializeIfNotExist(collectionName, collection);

            return collection;
        }

        IMongoCollection<TEntity> IMongoCrudFactory.GetCollection<TEntity>(string collectionName)
        {
            collectionName = GetName<TEntity>(collectionName);

            // A client is built from the settings on every call; the factory keeps no client of
            // its own.
            var database = settings.BuildClient().GetDatabase(settings.Database);
            return database.GetCollection<TEntity>(collectionName);
        }

        IMongoDatabase IMongoCrudFactory.GetDatabase()
        {
            return settings.BuildClient().GetDatabase(settings.Database);
        }

        #endregion

        #region Statics auxiliaries
        /// <summary>
        /// Lists the existing names before creating, so a collection that already exists is left
        /// alone. The check and the create are separate steps, so when two concurrent callers both
        /// attempt the create, the server's NamespaceExists answer (code 48) to the later one is
        /// taken as done.
        /// </summary>
        private static async Task InitializeIfNotExist<TEntity>(string collectionName, IMongoCrudRepository<TEntity> repository) where TEntity : class, IDataType<ObjectId>
        {
            var database = repository.RawCollection.Database;

            var cursor = await database.ListCollectionNamesAsync();
            var oldNames = await cursor.ToListAsync();

            collectionName = GetName<TEntity>(collectionName);

            if (!oldNames.Contains(collectionName))
            {
                try
                {
                    await database.CreateCollectionAsync(collectionName);
                }
                catch (MongoCommandException exception) when (exception.Code == 48)
                {
                }
            }
        }

        private static string GetName<TEntity>(string collectionName)
        {
            if (string.IsNullOrWhiteSpace(collectionName))
            {
                return GetName<TEntity>();
            }
            else
            {
                return collectionName;
            }
        }

        private static string GetName<TEntity>()
        {
            return typeof(TEntity).GetTag();
        }
        #endregion
    }
}
