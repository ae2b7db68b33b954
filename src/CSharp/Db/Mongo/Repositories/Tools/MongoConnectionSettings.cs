/*
 * Parses a MongoDB connection string once into a MongoUrl, client settings and the URL's database
 * name. BuildClient freezes ClientSettings before creating a client, so changes to ClientSettings
 * have to be made before the first call.
 */
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;

public class MongoConnectionSettings
{
    public MongoConnectionSettings(string connectionString)
    {
        RawConnectionString = connectionString;
        // MongoUrl.Create throws on a malformed string, so construction fails there.
        Url                 = MongoUrl.Create(connectionString);
        ClientSettings      = MongoClientSettings.FromUrl(Url);
        Database            = Url.DatabaseName;
    }

    #region Public methods

    public string RawConnectionString { get; }

    public MongoUrl Url { get; }

    public MongoClientSettings ClientSettings { get; }

    public string Database { get; }

    public MongoClient BuildClient()
    {
        ClientSettings.Freeze();

        return new MongoClient(ClientSettings);
    }

    #endregion
}
