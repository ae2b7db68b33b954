namespace Cyvatra.Libraries.CSharp.Updates.Adapters.Results;

/// <summary>
/// What a patch gives back: the patched value and whether the patch changed anything.
/// </summary>
public sealed record UpdateResult<T>(T Value, bool IsUpdated)
{
    public static explicit operator bool(UpdateResult<T> result) => result.IsUpdated;
}
