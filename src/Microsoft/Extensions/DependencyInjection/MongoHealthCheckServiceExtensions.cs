using Cyvatra.Libraries.CSharp.Db.Mongo.Services;
using Cyvatra.Libraries.CSharp.Db.Mongo.Services.Abstractions;
using System.Diagnostics.CodeAnalysis;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// ServiceCollection Extension For <see cref="MongoHealthCheckService"/>
/// </summary>
public static class MongoHealthCheckServiceExtensions
{
    /// <summary>
    /// Extension Method For Add <see cref="MongoHealthCheckService"/>
    /// </summary>
    public static void AddCyvatraMongoHealthCheckServices([NotNull] this IServiceCollection serviceCollection) =>
        serviceCollection.AddSingleton<IMongoHealthCheckService, MongoHealthCheckService>();
}
