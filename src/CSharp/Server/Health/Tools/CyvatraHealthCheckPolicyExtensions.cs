/*
 * Folds each endpoint's result into one health status by the policy. It gathers the exception of
 * every endpoint that has one into an AggregateException, or null when there are none.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyvatra.Libraries.CSharp.Server.Health.Tools;

public static class CyvatraHealthCheckPolicyExtensions
{
    /// <summary>
    /// Folds the endpoints' results by the policy; the failures travel in the result's exception.
    /// </summary>
    public static CyvatraHealthCheckResult Process(
        this CyvatraHealthCheckPolicy policy,
        IReadOnlyCollection<CyvatraEndpointCheckResult> results,
        string description)
    {
        var answered = results.Count(e => e.IsSuccessful);
        // With no results, answered and Count are both 0, so all is true: Normal and Monitor give
        // Healthy while Running gives Unhealthy.
        var all = answered == results.Count;

        // Example: with 3 endpoints and 2 answering, Normal gives Degraded, Running gives Healthy
        // and Monitor gives Degraded.
        var status = policy switch
        {
            CyvatraHealthCheckPolicy.Normal  => all ? HealthStatus.Healthy : answered > 0 ? HealthStatus.Degraded : HealthStatus.Unhealthy,
            CyvatraHealthCheckPolicy.Running => answered > 0 ? HealthStatus.Healthy : HealthStatus.Unhealthy,
            CyvatraHealthCheckPolicy.Monitor => all ? HealthStatus.Healthy : HealthStatus.Degraded,
            _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, null)
        };

        var failures = results.Where(e => e.Exception is not null).Select(e => e.Exception!).ToArray();
        var exception = failures.Length == 0 ? null : new AggregateException(failures);

        return new CyvatraHealthCheckResult(status, description, results, exception);
    }
}
