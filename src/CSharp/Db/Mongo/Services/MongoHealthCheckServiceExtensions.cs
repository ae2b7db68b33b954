/*
 * Registers MongoHealthCheckService as the one shared IMongoHealthCheckService instance in the
 * dependency-injection container, through an extension method on IServiceCollection.
 */
using System.Diagnostics.CodeAnalysis;
using Cyvatra.Libraries.CSharp.Db.Mongo.Services.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Services;

public static class MongoHealthCheckServiceExtensions
{
    public static void AddCyvatraMongoHealthCheckServices([NotNull]this IServiceCollection serviceCollection)
    {
        serviceCollection.AddSingleton<IMongoHealthCheckService, MongoHealthCheckService>();
    }
}
