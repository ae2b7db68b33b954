/*
 * Checks the MongoDB health check against the live server and against a local port where nothing
 * listens. It covers every registration overload, a connection string without a database, and how
 * each policy folds answers from some or from no servers. It also checks that settings handlers
 * run on every check and that null parameters are refused. Each check runs in a new service
 * provider, and its result is read from the report entry named mongodb.
 */
using System.Net;
using System.Net.Sockets;
using Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.HealthChecks;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

public class HealthCheckTests
{
    /// <summary>
    /// Counts Configure calls, to show the handlers run once per check rather than once at
    /// registration.
    /// </summary>
    private sealed class CountingHandler : IMongoConnectionSettingsHandler
    {
        public int Calls;

        public void Configure(MongoConnectionSettings settings) => Calls++;
    }

    /// <summary>
    /// Taken once per test class, so every test uses the same unanswering address.
    /// </summary>
    private static readonly int DeadPort = FreePort();

    /// <summary>
    /// Port 0 makes the OS pick a free port, and stopping the listener leaves nothing listening on
    /// it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// One-second selection and connect timeouts make an unanswering server fail fast. The server
    /// list holds the live servers, the dead port, or both.
    /// </summary>
    private static string ConnectionString(bool live, bool dead)
    {
        var url = new MongoUrlBuilder(Mongo.ConnectionString())
        {
            ServerSelectionTimeout = TimeSpan.FromSeconds(1),
            ConnectTimeout = TimeSpan.FromSeconds(1)
        };
        var servers = live ? url.Servers.ToList() : new List<MongoServerAddress>();
        if (dead) servers.Add(new MongoServerAddress("127.0.0.1", DeadPort));
        url.Servers = servers;
        return url.ToString();
    }

    /// <summary>
    /// The add callback picks the overload under test. The entry name mongodb is the one these
    /// tests expect the registration to use.
    /// </summary>
    private static async Task<HealthReportEntry> CheckAsync(Action<IHealthChecksBuilder> add)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddCyvatraMongoHealthCheckServices();
        add(services.AddHealthChecks());
        var report = await services.BuildServiceProvider().GetRequiredService<HealthCheckService>().CheckHealthAsync();
        return report.Entries["mongodb"];
    }

    [Theory]
    [InlineData(CyvatraHealthCheckPolicy.Running)]
    [InlineData(CyvatraHealthCheckPolicy.Normal)]
    [InlineData(CyvatraHealthCheckPolicy.Monitor)]
    public async Task TheRunningServerIsHealthyThroughEachOverload(CyvatraHealthCheckPolicy policy)
    {
        var connectionString = ConnectionString(live: true, dead: false);
        var server = new MongoUrl(connectionString).Server;

        // The connection string, the settings and the parameters overloads must each give the same
        // Healthy entry.
        var entries = new[]
        {
            await CheckAsync(b => b.AddCyvatraMongoHealthCheck(connectionString, policy)),
            await CheckAsync(b => b.AddCyvatraMongoHealthCheck(new MongoConnectionSettings(connectionString), policy)),
            await CheckAsync(b => b.AddCyvatraMongoHealthCheck(new MongoHealthCheckParameters(new MongoConnectionSettings(connectionString), policy)))
        };

        Assert.All(entries, entry =>
        {
            Assert.Equal(HealthStatus.Healthy, entry.Status);
            // Data is keyed by host:port for each server, and each value is a JObject with that
            // server's state and round-trip time.
            var data = (JObject)entry.Data[$"{server.Host}:{server.Port}"];
            Assert.Equal("Connected", data["state"]!.Value<string>());
            Assert.True(data["average_round_trip_time_in_ms"]!.Value<double>() >= 0);
        });
    }

    [Fact]
    public async Task AConnectionStringWithoutADatabaseIsCheckedToo()
    {
        // Clearing DatabaseName leaves only servers in the connection string, and the check must
        // still report Healthy.
        var connectionString = new MongoUrlBuilder(ConnectionString(live: true, dead: false)) { DatabaseName = null }.ToString();

        var entry = await CheckAsync(b => b.AddCyvatraMongoHealthCheck(connectionString));

        Assert.Equal(HealthStatus.Healthy, entry.Status);
    }

    [Theory]
    [InlineData(CyvatraHealthCheckPolicy.Normal, HealthStatus.Degraded, HealthStatus.Unhealthy)]
    [InlineData(CyvatraHealthCheckPolicy.Running, HealthStatus.Healthy, HealthStatus.Unhealthy)]
    [InlineData(CyvatraHealthCheckPolicy.Monitor, HealthStatus.Degraded, HealthStatus.Degraded)]
    public async Task ThePolicyFoldsTheAnswersOfSomeAndOfNoServers(CyvatraHealthCheckPolicy policy, HealthStatus some, HealthStatus none)
    {
        // partly lists the live server plus the dead port, and dead lists only the dead port.
        var partly = await CheckAsync(b => b.AddCyvatraMongoHealthCheck(ConnectionString(live: true, dead: true), policy));
        var dead = await CheckAsync(b => b.AddCyvatraMongoHealthCheck(ConnectionString(live: false, dead: true), policy));

        Assert.Equal(some, partly.Status);
        // Both servers appear in Data, even the one that did not answer.
        Assert.Equal(2, partly.Data.Count);
        Assert.Equal(none, dead.Status);
        // The folded exception is set because the unanswering server recorded one.
        Assert.NotNull(dead.Exception);
        // The dead server's exception entry must be the type and message object that Wrap builds,
        // not the JSON null it gives when there is no exception.
        Assert.NotEqual(JValue.CreateNull(), ((JObject)dead.Data[$"127.0.0.1:{DeadPort}"])["exception"]);
    }

    [Fact]
    public async Task TheSettingsHandlersRunBeforeEachCheck()
    {
        var handler = new CountingHandler();
        var services = new ServiceCollection().AddLogging();
        Services.MongoHealthCheckServiceExtensions.AddCyvatraMongoHealthCheckServices(services);
        // The counting handler is registered as a singleton, so both checks below hit the same
        // counter.
        services.AddSingleton<IMongoConnectionSettingsHandler>(handler);
        services.AddHealthChecks().AddCyvatraMongoHealthCheck(ConnectionString(live: true, dead: false));
        var check = services.BuildServiceProvider().GetRequiredService<HealthCheckService>();

        // Two checks on one HealthCheckService must give two Configure calls.
        await check.CheckHealthAsync();
        var report = await check.CheckHealthAsync();

        Assert.Equal(2, handler.Calls);
        Assert.Equal(HealthStatus.Healthy, report.Status);
    }

    [Fact]
    public void NullParametersAreRefused()
    {
        var builder = new ServiceCollection().AddHealthChecks();

        // Casting null to MongoHealthCheckParameters selects that overload, which must throw at
        // registration time.
        Assert.Throws<ArgumentNullException>(() => builder.AddCyvatraMongoHealthCheck((MongoHealthCheckParameters)null!));
    }
}
