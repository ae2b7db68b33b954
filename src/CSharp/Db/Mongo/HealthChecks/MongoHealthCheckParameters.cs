/*
 * Pairs the connection settings with the health-check policy for one Mongo check, defaulting the
 * policy to Running. The internal getters leave the constructor as the only way for outside code
 * to set them.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.HealthChecks;

public sealed record MongoHealthCheckParameters
{
    public MongoHealthCheckParameters(
        MongoConnectionSettings settings,
        CyvatraHealthCheckPolicy policy = CyvatraHealthCheckPolicy.Running)
    {
        Settings = settings;
        Policy   = policy;
    }

    #region Properties

    internal MongoConnectionSettings Settings { get; }

    internal CyvatraHealthCheckPolicy Policy { get; }

    #endregion
}
