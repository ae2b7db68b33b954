/*
 * Checks the health of every server in a Mongo connection by pinging each one directly and handing
 * the per-server results to a health policy. The interface method runs the per-server checks, lets
 * the policy combine them into one health result, and logs a warning when that result is
 * unhealthy. Each server check builds its own direct client from a clone of the shared client
 * settings, pings the target database, validates the ok field and reads the server description
 * from that client's cluster. Failures inside a server check are logged and become a failed result
 * rather than being thrown.
 */
using Tallenix.Libraries.CSharp.Logging.Tools.Delegates;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Cyvatra.Libraries.CSharp.Db.Mongo.Services.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Services.Models;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Services
{
    internal sealed class MongoHealthCheckService : IMongoHealthCheckService
    {
        #region Static members

        private const string Description = "Mongo servers availability checking.";

        #endregion

        #region Readonly

        /// <summary>
        /// The logging delegates are created once in the constructor and reused for every check.
        /// </summary>
        private readonly Logger _error;
        private readonly Logger _warning;
        private readonly Logger _trace;

        #endregion

        #region  Constructors

        public MongoHealthCheckService(ILogger<MongoHealthCheckService> logger)
        {
            _error = logger.ErrorDelegate();
            _warning = logger.WarningDelegate();
            _trace = logger.TraceDelegate();
        }

        #endregion

        #region IMongoHealthCheckService's members

        async Task<CyvatraHealthCheckResult> IMongoHealthCheckService.CheckAsync(MongoConnectionSettings settings, CyvatraHealthCheckPolicy policy, CancellationToken cancellationToken)
        {
            _trace("Checking mongo's servers health state.");
            var models = await CheckAsync(settings, cancellationToken);

            _trace("Prepare result of mongo's servers health state.");
            // How the per-server results combine into one status, and which exception the result
            // carries, is decided by the policy.
            var result = policy.Process(models, Description);

            if (result.Status == HealthStatus.Unhealthy)
            {
                _warning("Problem with connection to Mongo: {Error}", result.Exception);
            }

            return result;
        }

        #endregion

        #region Auxiliaries

        /// <summary>
        /// All servers are pinged concurrently, so the total time is about that of the slowest
        /// server. With no servers configured, an empty array reaches the policy. A connection
        /// string that names no database is pinged on "admin".
        /// </summary>
        private async Task<IReadOnlyCollection<MongoCheckResult>> CheckAsync(MongoConnectionSettings settings, CancellationToken cancellationToken)
        {
            var tasks = new List<Task<MongoCheckResult>>();

            foreach (var address in settings.ClientSettings.Servers)
            {
                var task = CheckAsync(address, settings.ClientSettings, settings.Database ?? "admin", cancellationToken);
                tasks.Add(task);
            }

            return await Task.WhenAll(tasks);
        }

        private async Task<MongoCheckResult> CheckAsync(MongoServerAddress address, MongoClientSettings settings, string databaseName, CancellationToken cancellationToken)
        {
            // Parse runs outside the try block, so a host that is neither a DNS name nor an IP
            // address throws and faults the whole check.
            var endpoint = Parse(address);

            try
            {
                _trace("Creating client for specific mongo server, endpoint: {Endpoint}.", endpoint);

                // The client is disposed when the try block exits, after the cluster description
                // below has been read.
                using var client = CreateClient(address, settings);

                _trace("Getting database by name from specific mongo server, endpoint: {Endpoint}.", endpoint);

                var database = client.GetDatabase(databaseName);

                _trace("Executing ping command on \"{Database}\" to specific mongo server, endpoint: {Endpoint}.", databaseName, endpoint);

                const string pingCommand = "ping";

                var command = new BsonDocument(pingCommand, 1);
                // Cancellation surfaces as an exception here and, like any other failure, is
                // caught below and reported as a failed result for this endpoint.
                var response = await database.RunCommandAsync<BsonDocument>(command, cancellationToken: cancellationToken);

                _trace("Processing response of ping to \"{Database}\" to specific mongo server, endpoint: {Endpoint}.", databaseName, endpoint);

                // Throws when the ok field is not 1, which sends the check to the catch block.
                ParsePingResponse(response);

                var cluster = client.Cluster;
                // The client was built for this single server with a direct connection, so its
                // cluster description is expected to list that one server; an empty list makes
                // First throw, which is caught below.
                var description = cluster.Description.Servers.First();
                return new MongoCheckResult(description);
            }
            catch (Exception exception)
            {
                _error("Problem with connection to {Endpoint}. {Exception}", endpoint, exception);

                // The failed result keeps the parsed endpoint and the exception, so the policy can
                // see which server failed and why.
                return new MongoCheckResult(endpoint, exception);
            }
        }

        #endregion

        #region Statics auxiliaries

        private static void ParsePingResponse(BsonDocument response)
        {
            const string key = "ok";

            var item = response.FirstOrDefault(static e => e.Name == key);

            var value = 1;

            if (value != item.Value)
            {
                throw new InvalidOperationException($"Database not ok. State: {item.Value}.");
            }
        }

        private static MongoClient CreateClient(MongoServerAddress address, MongoClientSettings settings)
        {
            // The shared settings are cloned so that setting Server does not change the caller's
            // instance. The direct connection keeps the driver from discovering a replica set and
            // pinging its primary instead of this server.
            settings = settings.Clone();
            settings.Server = address;
            settings.DirectConnection = true;

            return new MongoClient(settings);
        }

        /// <summary>
        /// Only DNS names and IPv4 or IPv6 literals are supported; anything else throws
        /// NotImplementedException.
        /// </summary>
        private static EndPoint Parse(MongoServerAddress address)
        {
            var hostType = Uri.CheckHostName(address.Host);

            switch (hostType)
            {
                case UriHostNameType.Dns: return new DnsEndPoint(address.Host, address.Port);
                case UriHostNameType.IPv4: return IPEndPoint.Parse($"{address.Host}:{address.Port}");
                case UriHostNameType.IPv6: return new IPEndPoint(IPAddress.Parse(address.Host), address.Port);

                default: throw new NotImplementedException($"Unsupported value of host type: \"{hostType}\".");
            }
        }

        #endregion
    }
}
