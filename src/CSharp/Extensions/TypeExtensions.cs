namespace Cyvatra.Libraries.CSharp.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// The name a type is stored under: its own name.
    /// </summary>
    public static string GetTag(this Type type) => type.Name;
}
