/*
 * Reads ObjectId values from JSON strings for Newtonsoft-based MVC serialization, and the
 * extension adds the converter to the serializer settings. It is read-only: CanWrite is false, so
 * Newtonsoft uses its default writing and does not reach the throwing WriteJson.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using MongoDB.Integrations.JsonDotNet.Converters;
using Newtonsoft.Json;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Api;

public static class StringToObjectIdConverter_Extensions
{
    public static void AddObjectIdJsonConverter([NotNull] this MvcNewtonsoftJsonOptions options)
    {
        options.SerializerSettings.Converters.Add(new StringToObjectIdConverter());
    }
}

public class StringToObjectIdConverter : JsonConverterBase<ObjectId>
{
    #region Public methods

    public override object? ReadJson(JsonReader reader, Type objectType, object? defaultValue,
                                     JsonSerializer serializer)
    {
        var idAsString = reader.Value?.ToString();

        // Only string tokens bound for ObjectId or ObjectId? are parsed. A blank string yields
        // null. Other tokens, other types and unparseable text return defaultValue unchanged.
        if (reader.TokenType == JsonToken.String && IsObjectId(objectType))
        {
            if (string.IsNullOrWhiteSpace(idAsString))
                return null;
            else
            {
                if (ObjectId.TryParse(idAsString, out var id))
                    return id;
            }
        }

        return defaultValue;
    }

    #endregion

    #region Properties

    public override bool CanWrite => false;

    #endregion

    #region Overriden methods

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    #endregion

    #region Helper methods

    private bool IsObjectId(Type type) => typeof(ObjectId) == type || typeof(ObjectId?) == type;

    #endregion
}
