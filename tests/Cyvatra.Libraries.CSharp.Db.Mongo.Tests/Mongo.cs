/*
 * Test models and helpers. Item, with a nested Part and a coordinate array, is the stored type the
 * tests index and query. Mongo builds connection strings and service providers that point at a new
 * database on every call unless a name is given.
 */
using Cyvatra.Libraries.CSCharp.Db.Mongo.DataTypes;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

public class Part
{
    public string Colour { get; set; } = "";

    public int Size { get; set; }
}

public class Item : BaseMongoDataType
{
    public string Name { get; set; } = "";

    public int Count { get; set; }

    public Part Part { get; set; } = new();

    /// <summary>
    /// Two numbers, so the 2d and 2dsphere index tests have a coordinate pair to index.
    /// </summary>
    public double[] Location { get; set; } = [0, 0];
}

/// <summary>
/// Reaches the MongoDB stand-in through the setting CYVATRA_MONGO_CONNECTION, one fresh database a call.
/// </summary>
internal static class Mongo
{
    public static string ConnectionString(string? database = null)
    {
        // Without the environment variable, the tests fall back to the default port on the
        // loopback address.
        var url = Environment.GetEnvironmentVariable("CYVATRA_MONGO_CONNECTION") ?? "mongodb://127.0.0.1:27017";
        // Without a given name, "test" plus a GUID in N format (32 hex digits) names a database
        // that no earlier call used.
        return new MongoUrlBuilder(url) { DatabaseName = database ?? "test" + Guid.NewGuid().ToString("N") }.ToString();
    }

    public static ServiceProvider Services(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddCyvatraMongoRepository(ConnectionString());
        // configure runs after the repository registration, so tests can add services such as
        // settings handlers on top of it.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static IMongoCrudFactory Factory(Action<IServiceCollection>? configure = null) =>
        Services(configure).GetRequiredService<IMongoCrudFactory>();
}
