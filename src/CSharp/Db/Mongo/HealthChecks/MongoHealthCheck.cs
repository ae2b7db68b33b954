/*
 * Adapts IMongoHealthCheckService to ASP.NET Core's IHealthCheck. The factory holds the service
 * and all registered IMongoConnectionSettingsHandler instances, and creates one check per
 * parameter set that shares them. On each run the check passes the parameters' settings object to
 * every handler in enumeration order. It then asks the service to check those settings under the
 * parameters' policy and converts the result to a HealthCheckResult.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Services.Abstractions;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.HealthChecks;

internal sealed class MongoHealthCheck : IHealthCheck
{
    #region Constructor

    internal MongoHealthCheck(
        IMongoHealthCheckService service,
        IEnumerable<IMongoConnectionSettingsHandler> handlers,
        MongoHealthCheckParameters parameters)
    {
        _service    = service;
        _handlers   = handlers;
        _parameters = parameters;
    }

    #endregion

    #region Interface implementations

    /// <summary>
    /// Explicit implementation, so this is reachable only through an IHealthCheck reference.
    /// </summary>
    async Task<HealthCheckResult> IHealthCheck.CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken)
    {
        var settings = _parameters.Settings;

        // Settings returns the same stored instance on every run, so whatever a handler changes on
        // it persists into later runs.
        foreach (var handler in _handlers)
            handler.Configure(settings);

        // The cast depends on a conversion from CyvatraHealthCheckResult to the HealthCheckResult
        // struct defined outside this code.
        return (HealthCheckResult) await _service.CheckAsync(
                   settings,
                   _parameters.Policy,
                   cancellationToken);
    }

    #endregion

    #region Fields

    private readonly IMongoHealthCheckService _service;
    private readonly IEnumerable<IMongoConnectionSettingsHandler> _handlers;
    private readonly MongoHealthCheckParameters _parameters;

    #endregion
}

internal class MongoHealthCheckFactory : IMongoHealthCheckFactory
{
    #region Constructor

    public MongoHealthCheckFactory(
        IMongoHealthCheckService service,
        IEnumerable<IMongoConnectionSettingsHandler> handlers)
    {
        _service  = service;
        _handlers = handlers;
    }

    #endregion

    #region Interface implementations

    IHealthCheck IMongoHealthCheckFactory.Get(MongoHealthCheckParameters parameters) =>
        new MongoHealthCheck(_service, _handlers, parameters);

    #endregion


    #region Fields

    private readonly IMongoHealthCheckService _service;
    private readonly IEnumerable<IMongoConnectionSettingsHandler> _handlers;

    #endregion
}
