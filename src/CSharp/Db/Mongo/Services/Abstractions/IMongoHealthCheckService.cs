/*
 * Declares a MongoDB health check on given settings; the policy defaults to Running and
 * cancellation is optional.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Services.Abstractions;

public interface IMongoHealthCheckService
{
    Task<CyvatraHealthCheckResult> CheckAsync(
        MongoConnectionSettings settings,
        CyvatraHealthCheckPolicy policy = CyvatraHealthCheckPolicy.Running,
        CancellationToken cancellationToken = default);
}
