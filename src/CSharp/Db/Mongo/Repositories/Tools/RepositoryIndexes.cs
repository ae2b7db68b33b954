namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;

/// <summary>
/// Names of the indexes whose name does not come from their field.
/// </summary>
public enum RepositoryIndexes
{
    TTL,
    Search
}
