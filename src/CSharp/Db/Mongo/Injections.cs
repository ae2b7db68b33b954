/*
 * Registers the open generic Mongo index synchronizer and index repository with Autofac, so each
 * closed interface resolves to its matching class, and returns the builder for chaining.
 */
using Autofac;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Abstractions;

namespace Cyvatra.Libraries.CSharp.Db.Mongo;

public static class Injections
{
    public static ContainerBuilder AddMongoIndexSynchronzier(this ContainerBuilder builder)
    {
        builder.RegisterGeneric(typeof(MongoIndexSynchronizer<>))
            .As(typeof(IMongoIndexSynchronizer<>));
        // The repository is registered too, since its constructor needs a CRUD factory and logger
        // resolved from the container.
        builder.RegisterGeneric(typeof(MongoIndexRepository<>))
            .As(typeof(IMongoIndexRepository<>));

        return builder;
    }
}
