// Stand-in for the base class of the MongoDB Json.NET integration, which no registry serves:
// only what this library uses, written from its callers.
using Newtonsoft.Json;

namespace MongoDB.Integrations.JsonDotNet.Converters;

/// <summary>
/// A Json.NET converter for <typeparamref name="T"/> and its nullable form.
/// </summary>
public abstract class JsonConverterBase<T> : JsonConverter
{
    public override bool CanConvert(Type objectType) =>
        objectType == typeof(T) || Nullable.GetUnderlyingType(objectType) == typeof(T);
}
