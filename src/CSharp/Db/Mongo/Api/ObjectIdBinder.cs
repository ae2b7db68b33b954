/*
 * Binds MVC action parameters typed ObjectId or nullable ObjectId from request values. The
 * provider returns a BinderTypeModelBinder wrapping ObjectIdBinder for those two types and null
 * for every other type, so other providers handle those. ObjectIdBinder reads the first value
 * under the model name, records it in ModelState and parses it. A missing or blank value leaves
 * the binding result unset with no error. Text that does not parse adds a model error.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Api;

public class ObjectIdBinder : IModelBinder
{
    #region Interface implementations

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        if (bindingContext == null)
            throw new ArgumentNullException(nameof(bindingContext));

        // On failure Result stays unset rather than Success, so MVC treats the parameter as not
        // bound; TryParseValue has already added any error.
        if (!TryParseValue(bindingContext, out var parsedObjectId))
            return Task.CompletedTask;

        bindingContext.Result = ModelBindingResult.Success(parsedObjectId);

        return Task.CompletedTask;
    }

    #endregion

    #region Helpers

    private string? GetModelValueFrom(ModelBindingContext context)
    {
        var modelName = GetModelNameFrom(context);

        var providedValue = context.ValueProvider.GetValue(modelName);

        if (providedValue == ValueProviderResult.None)
            return null;

        // Recording the raw value lets ModelState report what the client actually sent if
        // validation later fails.
        context.ModelState.SetModelValue(modelName, providedValue);

        return providedValue.FirstValue;
    }

    private string GetModelNameFrom(ModelBindingContext context) => context.ModelName;

    private bool TryParseValue(ModelBindingContext context, out ObjectId parsedObjectId)
    {
        parsedObjectId = default;

        var modelName   = GetModelNameFrom(context);
        var idAsString  = GetModelValueFrom(context);

        // Missing, empty or whitespace input returns false without a model error, so an omitted id
        // is not reported as malformed.
        if (string.IsNullOrWhiteSpace(idAsString))
            return false;

        if (ObjectId.TryParse(idAsString, out var id))
        {
            parsedObjectId = id;

            return true;
        }

        // For example "abc" fails ObjectId.TryParse and gets this error under the parameter's
        // model name.
        var message = "Value must be an ObjectId.";

        context.ModelState.TryAddModelError(modelName, message);

        return false;
    }

    #endregion
}

public static class ObjectIdBinderProviderExtensions
{
    public static void AddObjectIdBinder([NotNull] this MvcOptions options)
    {
        // Index 0 puts this provider ahead of the built-in ones, which MVC asks in order.
        options.ModelBinderProviders.Insert(0, new ObjectIdBinderProvider());
    }
}

public class ObjectIdBinderProvider : IModelBinderProvider
{
    #region Interface implementations

    public IModelBinder? GetBinder(ModelBinderProviderContext context)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        return IsObjectId(context.Metadata.ModelType)
                   ? new BinderTypeModelBinder(typeof(ObjectIdBinder))
                   : null;
    }

    #endregion

    #region Private methods

    private bool IsObjectId(Type type) =>
        typeof(ObjectId) == type || typeof(ObjectId?) == type;

    #endregion
}
