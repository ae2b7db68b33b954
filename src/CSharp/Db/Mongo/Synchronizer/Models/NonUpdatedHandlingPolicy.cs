/*
 * Three options; Ignore is the enum's default value, 0.
 */
namespace Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Models;

public enum NonUpdatedHandlingPolicy
{
    Ignore,
    SoftRemoval,
    HardRemoval
}
