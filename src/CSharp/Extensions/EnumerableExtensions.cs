/*
 * Tells whether a sequence is null or yields no element.
 */
namespace Cyvatra.Libraries.CSharp.Extensions;

public static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source is null || !source.Any();
}
