/*
 * Describes the health of one Mongo server endpoint as a check result. A result is built either
 * from a driver server description after a successful ping, or from an endpoint and an exception
 * when the check failed. Both paths end in one private constructor that sets the success flag, a
 * host:port endpoint string and a JSON data object holding state, average round trip time and the
 * wrapped exception.
 */
using MongoDB.Driver.Core.Servers;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Text;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Services.Models
{
    internal sealed record MongoCheckResult : CyvatraEndpointCheckResult
    {
        #region @internal

        /// <summary>
        /// The failure path passes the default server state and a round trip time of -1 ms, since
        /// no description from the server is available.
        /// </summary>
        internal MongoCheckResult(EndPoint endpoint, Exception? exception = null) : this(default, TimeSpan.FromMilliseconds(-1), endpoint, exception) { }
        internal MongoCheckResult(ServerDescription description) : this(description.State, description.AverageRoundTripTime, description.EndPoint, null) { }

        #endregion

        #region Initializations

        private MongoCheckResult(ServerState state, TimeSpan averageRoundTripTime, EndPoint endpoint, Exception? exception)
        {
            // Only the Connected state counts as success; every other state yields a failed
            // result.
            IsSuccessful = ServerState.Connected == state;

            Endpoint = PrepareHostName(endpoint);

            Data = new JObject
            {
                ["state"] = state.ToString(),
                ["average_round_trip_time_in_ms"] = new JValue(averageRoundTripTime.TotalMilliseconds),
                ["exception"] = Wrap(exception),
            };

            Exception = exception;
        }

        #endregion

        #region Statics auxiliaries

        private static string PrepareHostName(EndPoint endpoint)
        {
            switch (endpoint)
            {
                // For example, a DNS endpoint for host db1 and port 27017 becomes "db1:27017".
                case DnsEndPoint dns: return $"{dns.Host}:{dns.Port}";
                case IPEndPoint ip: return $"{ip.Address}:{ip.Port}";
                
                default: return endpoint.ToString();
            }
        }

        #endregion

        #region Standards overriden members

        /// <summary>
        /// Produces "MongoCheckResult { ... }" using the record's PrintMembers; the space before
        /// the closing brace is added only when PrintMembers reports that it wrote members.
        /// </summary>
        public override string ToString()
        {
            const string delimiter = " ";

            var sb = new StringBuilder();

            sb.Append(nameof(MongoCheckResult));

            sb.Append(delimiter);
            sb.Append('{');
            sb.Append(delimiter);

            if (PrintMembers(sb))
            {
                sb.Append(delimiter);
            }

            sb.Append('}');

            return sb.ToString();
        }

        public override int GetHashCode() => base.GetHashCode();

        public bool Equals(MongoCheckResult? other)
        {
            if (ReferenceEquals(this, other)) return true;

            return base.Equals(other);
        }

        #endregion
    }
}
