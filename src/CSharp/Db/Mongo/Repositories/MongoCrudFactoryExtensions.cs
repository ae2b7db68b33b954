/*
 * Registration helpers that add the Mongo repository factory, the index builder and the connection
 * settings to a service collection. The string overload wraps the string in settings, and both
 * non-generic overloads end in the generic one, with MongoCrudFactory as the default factory type.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories
{
    public static class MongoCrudFactoryExtensions
    {
        /// <summary>
        /// <para>Adds <see cref="MongoCrudFactory">It's standard implementation.</see> and dependent.</para>
        /// </summary>
        public static void AddCyvatraMongoRepository([NotNull] this IServiceCollection serviceCollection, string connectionString)
        {
            var settings = new MongoConnectionSettings(connectionString);

            serviceCollection.AddCyvatraMongoRepository(settings);
        }

        /// <summary>
        /// <para>Adds <see cref="MongoCrudFactory">It's standard implementation.</see> and dependent.</para>
        /// </summary>
        public static void AddCyvatraMongoRepository([NotNull] this IServiceCollection serviceCollection, MongoConnectionSettings connectionSettings)
        {
            serviceCollection.AddCyvatraMongoRepository<MongoCrudFactory>(connectionSettings);
        }

        /// <summary>
        /// <para>Adds <typeparamref name="TMongoCrudFactory"/> and dependent.</para>
        /// </summary>
        public static void AddCyvatraMongoRepository<TMongoCrudFactory>([NotNull] this IServiceCollection serviceCollection, MongoConnectionSettings connectionSettings) where TMongoCrudFactory : class, IMongoCrudFactory
        {
            // The settings instance is a singleton, so every factory resolved later receives this
            // same object, including any changes its settings handlers make.
            serviceCollection.AddSingleton(connectionSettings);

            // The factory and the index builder are transient, so each resolution creates a new
            // factory and reruns its constructor.
            serviceCollection.AddTransient<IMongoCrudFactory, TMongoCrudFactory>();
            serviceCollection.AddTransient<IMongoIndexBuilder, MongoIndexBuilder>();
        }
    }
}
