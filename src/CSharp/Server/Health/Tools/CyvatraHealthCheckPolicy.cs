namespace Cyvatra.Libraries.CSharp.Server.Health.Tools;

/// <summary>
/// How the answers of several servers fold into one health status.
/// </summary>
public enum CyvatraHealthCheckPolicy
{
    /// <summary>Healthy while at least one server answers, else Unhealthy.</summary>
    Running,

    /// <summary>Healthy when every server answers, Degraded when some do, Unhealthy when none do.</summary>
    Normal,

    /// <summary>Never Unhealthy: Healthy when every server answers, else Degraded.</summary>
    Monitor
}
