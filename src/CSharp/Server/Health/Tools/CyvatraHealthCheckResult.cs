/*
 * Carries the folded status together with the endpoints' results.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyvatra.Libraries.CSharp.Server.Health.Tools;

/// <summary>
/// The folded outcome of checking every endpoint.
/// </summary>
public sealed record CyvatraHealthCheckResult(
    HealthStatus Status,
    string Description,
    IReadOnlyCollection<CyvatraEndpointCheckResult> Endpoints,
    Exception? Exception)
{
    /// <summary>
    /// The conversion keys each endpoint's Data by its Endpoint string, so two results with the
    /// same Endpoint make ToDictionary throw.
    /// </summary>
    public static explicit operator HealthCheckResult(CyvatraHealthCheckResult result) =>
        new(result.Status,
            result.Description,
            result.Exception,
            result.Endpoints.ToDictionary(e => e.Endpoint, e => (object)e.Data));
}
