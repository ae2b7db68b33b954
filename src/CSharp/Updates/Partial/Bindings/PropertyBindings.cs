/*
 * Maps instruction names to properties chosen by lambdas, so a name can set a property that has a
 * different name.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;

/// <summary>
/// Maps update instruction names onto properties of <typeparamref name="T"/>.
/// </summary>
public sealed class PropertyBindings<T>
{
    private readonly Dictionary<string, PropertyInfo> _properties = new();

    public PropertyBindings<T> Bind<TProperty>(string name, Expression<Func<T, TProperty>> property)
    {
        // Only a direct property access passes; a field, a method call or a body wrapped in a
        // conversion throws.
        if (property.Body is not MemberExpression { Member: PropertyInfo info })
        {
            throw new ArgumentException("The binding must select a property.", nameof(property));
        }

        // Binding the same name again replaces the earlier property.
        _properties[name] = info;
        return this;
    }

    internal PropertyInfo? Find(string name) => _properties.GetValueOrDefault(name);
}
