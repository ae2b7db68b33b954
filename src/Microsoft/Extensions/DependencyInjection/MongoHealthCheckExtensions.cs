using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;
using Cyvatra.Libraries.CSharp.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.HealthChecks;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;

namespace Microsoft.Extensions.DependencyInjection;

public static class MongoHealthCheckExtensions
{
    private const string Name = "mongodb";

    /// <summary>
    /// Add a health check for Mongo services.
    /// </summary>
    /// <param name="builder">The <see cref="IHealthChecksBuilder"/>.</param>
    /// <param name="mongoConnectionString">The Mongo connection string to be used.</param>
    /// <param name="name">The health check name. Optional. If <c>null</c> the type name 'mongodb' will be used for the name.</param>
    /// <param name="failureStatus">
    /// The <see cref="HealthStatus"/> that should be reported when the health check fails. Optional. If <c>null</c> then
    /// the default status of <see cref="HealthStatus.Unhealthy"/> will be reported.
    /// </param>
    /// <param name="tags">A list of tags that can be used to filter sets of health checks. Optional.</param>
    /// <param name="timeout">An optional <see cref="TimeSpan"/> representing the timeout of the check.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/>.</returns>
    public static IHealthChecksBuilder AddCyvatraMongoHealthCheck(
        [NotNull] this IHealthChecksBuilder builder,
        string mongoConnectionString,
        CyvatraHealthCheckPolicy policy = CyvatraHealthCheckPolicy.Monitor,
        string? name = default,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        // A plain connection string is wrapped in settings and passed on to the settings overload,
        // so every overload ends in the parameters overload.
        var settings = new MongoConnectionSettings(mongoConnectionString);
        return builder.AddCyvatraMongoHealthCheck(settings, policy, name, failureStatus, tags, timeout);
    }

    /// <summary>
    /// Add a health check for Mongo services.
    /// </summary>
    /// <param name="builder">The <see cref="IHealthChecksBuilder"/>.</param>
    /// <param name="mongoConnectionSettings">The connection settings to be used.</param>
    /// <param name="name">The health check name. Optional. If <c>null</c> the type name 'mongodb' will be used for the name.</param>
    /// <param name="failureStatus">
    /// The <see cref="HealthStatus"/> that should be reported when the health check fails. Optional. If <c>null</c> then
    /// the default status of <see cref="HealthStatus.Unhealthy"/> will be reported.
    /// </param>
    /// <param name="tags">A list of tags that can be used to filter sets of health checks. Optional.</param>
    /// <param name="timeout">An optional <see cref="TimeSpan"/> representing the timeout of the check.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/>.</returns>
    public static IHealthChecksBuilder AddCyvatraMongoHealthCheck(
        [NotNull] this IHealthChecksBuilder builder,
        MongoConnectionSettings mongoConnectionSettings,
        CyvatraHealthCheckPolicy policy = CyvatraHealthCheckPolicy.Monitor,
        string? name = default,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        // The policy travels with the settings inside the parameters object. The health check
        // factory only receives that object.
        var parameters = new MongoHealthCheckParameters(mongoConnectionSettings, policy);       
        return builder.AddCyvatraMongoHealthCheck(parameters, name, failureStatus, tags, timeout);
    }

    /// <summary>
    /// Add a health check for Mongo services.
    /// </summary>
    /// <param name="builder">The <see cref="IHealthChecksBuilder"/>.</param>
    /// <param name="name">The health check name. Optional. If <c>null</c> the type name 'mongodb' will be used for the name.</param>
    /// <param name="failureStatus">
    /// The <see cref="HealthStatus"/> that should be reported when the health check fails. Optional. If <c>null</c> then
    /// the default status of <see cref="HealthStatus.Unhealthy"/> will be reported.
    /// </param>
    /// <param name="tags">A list of tags that can be used to filter sets of health checks. Optional.</param>
    /// <param name="timeout">An optional <see cref="TimeSpan"/> representing the timeout of the check.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/>.</returns>
    public static IHealthChecksBuilder AddCyvatraMongoHealthCheck(
        [NotNull] this IHealthChecksBuilder builder,
        MongoHealthCheckParameters? parameters = default,
        string? name = default,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        // Both a null parameters object and null settings land here, and either is reported as a
        // missing Settings argument rather than a missing parameters argument.
        if (parameters?.Settings == null)
        {
            throw new ArgumentNullException(nameof(parameters.Settings));
        }

        // The factory is registered as a singleton when the check is added, so BuildHealthCheck
        // can resolve it later. Adding several Mongo checks registers it once per call, and the
        // container then resolves the last registration.
        builder.Services.AddSingleton<IMongoHealthCheckFactory, MongoHealthCheckFactory>();

        // Each null option falls back to a default: the name becomes "mongodb", tags become an
        // empty set and the timeout becomes 15 seconds. A null failure status is passed on to the
        // registration as is.
        return builder.Add(new HealthCheckRegistration(
            name ?? Name,
            sp => BuildHealthCheck(sp, parameters),
            failureStatus,
            tags ?? Enumerable.Empty<string>(),
            timeout ?? TimeSpan.FromSeconds(15)));
    }

    /// <summary>
    /// Obtain an <see cref="IHealthCheck"/> from a service provider using <see cref="IMongoHealthCheckFactory"/>.
    /// </summary>
    private static IHealthCheck BuildHealthCheck(IServiceProvider services, MongoHealthCheckParameters parameters)
    {
        // GetRequiredService throws if the factory is missing, which cannot happen after the
        // registration made when the check was added.
        var healthCheckFactory = services.GetRequiredService<IMongoHealthCheckFactory>();
        return healthCheckFactory.Get(parameters);
    }
}
