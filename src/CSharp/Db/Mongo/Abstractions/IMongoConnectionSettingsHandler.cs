/*
 * Declares a hook that adjusts MongoConnectionSettings; the health check calls every hook first.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;

public interface IMongoConnectionSettingsHandler
{
    void Configure(MongoConnectionSettings settings);
}
