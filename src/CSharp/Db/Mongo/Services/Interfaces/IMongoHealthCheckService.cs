using Cyvatra.Libraries.CSharp.Server.Health.Tools;
using MongoDB.Driver;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Services.Interfaces;

/// <summary>
/// Health Check Service Interface For <see cref="MongoClient"/>
/// </summary>
public interface IMongoHealthCheckService
{
    #region Methods

    /// <summary>
    /// Provides Health Check For <see cref="MongoClient"/> Settings With Default Policy
    /// [<see cref="CyvatraHealthCheckPolicy.Normal"/>]
    /// </summary>
    Task<CyvatraHealthCheckResult> CheckAsync(MongoClientSettings settings,
        CyvatraHealthCheckPolicy policy = CyvatraHealthCheckPolicy.Normal,
        CancellationToken cancellationToken = default);

    #endregion
}
