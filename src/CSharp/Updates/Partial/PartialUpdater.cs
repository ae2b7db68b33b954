using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial.Abstractions;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;

namespace Cyvatra.Libraries.CSharp.Updates.Partial;

/// <summary>
/// Turns update instructions into a patch that sets the named properties.
/// </summary>
public static class PartialUpdater
{
    public static Func<T, UpdateResult<T>> UpdateFunc<T>(IEnumerable<IUpdateContainer> updates) =>
        UpdateFunc(updates, new PropertyBindings<T>());

    /// <summary>
    /// A bound name sets the property it is bound to; any other name sets the property of that name.
    /// The patch reports a change when at least one value differed from the stored one.
    /// </summary>
    public static Func<T, UpdateResult<T>> UpdateFunc<T>(IEnumerable<IUpdateContainer> updates, PropertyBindings<T> bindings)
    {
        return target =>
        {
            var isUpdated = false;

            foreach (var update in updates)
            {
                var property = bindings.Find(update.Name)
                               ?? typeof(T).GetProperty(update.Name, BindingFlags.Public | BindingFlags.Instance)
                               ?? throw new ArgumentException($"{typeof(T).Name} has no property \"{update.Name}\".");

                var value = ConvertTo(update.Value, property.PropertyType);

                if (Equals(property.GetValue(target), value)) continue;

                property.SetValue(target, value);
                isUpdated = true;
            }

            return new UpdateResult<T>(target, isUpdated);
        };
    }

    private static object? ConvertTo(object? value, Type type)
    {
        if (value is null || type.IsInstanceOfType(value)) return value;

        var target = Nullable.GetUnderlyingType(type) ?? type;
        var converter = TypeDescriptor.GetConverter(target);

        return converter.CanConvertFrom(value.GetType())
            ? converter.ConvertFrom(null, CultureInfo.InvariantCulture, value)
            : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
