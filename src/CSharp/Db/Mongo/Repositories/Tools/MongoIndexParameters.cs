/*
 * Index creation options; CommitQuorum is 0 when not set.
 */
namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;

public sealed record MongoIndexParameters
{
    #region Properties

    public int CommitQuorum { get; init; }

    public TimeSpan? MaxTime { get; init; }

    #endregion
}
