using Newtonsoft.Json.Linq;

namespace Cyvatra.Libraries.CSharp.Server.Health.Tools;

/// <summary>
/// The outcome of checking one endpoint.
/// </summary>
public abstract record CyvatraEndpointCheckResult
{
    public bool IsSuccessful { get; protected init; }

    public string Endpoint { get; protected init; } = string.Empty;

    public JObject Data { get; protected init; } = new();

    public Exception? Exception { get; protected init; }

    /// <summary>
    /// The exception as report data: its type and message, or null.
    /// </summary>
    protected static JToken Wrap(Exception? exception) =>
        exception is null
            ? JValue.CreateNull()
            : new JObject { ["type"] = exception.GetType().FullName, ["message"] = exception.Message };
}
