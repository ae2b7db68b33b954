/*
 * Declares an internal factory that turns MongoHealthCheckParameters into an ASP.NET Core
 * IHealthCheck.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.HealthChecks;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;

internal interface IMongoHealthCheckFactory
{
    IHealthCheck Get(MongoHealthCheckParameters parameters);
}
