/*
 * Tests of partial updates, made through the repository's UpdateAsync overloads and directly
 * through PartialUpdater.UpdateFunc. Each repository test stores a fresh Item with StoreAsync,
 * applies one update form and reads the result back with FindAsync. Instructions are name/value
 * pairs, and some carry values of another type than their property (a long, a string) that must be
 * converted. The instructions can be renamed through PropertyBindings or aimed at the nested Part
 * through a selector.
 */
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial;
using Cyvatra.Libraries.CSharp.Updates.Partial.Abstractions;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

public class UpdateTests
{
    /// <summary>
    /// Minimal IUpdateContainer: Name is a property name or a bound key, and Value is the raw value
    /// to convert.
    /// </summary>
    private sealed record Change(string Name, object? Value) : IUpdateContainer;

    private static async Task<(Repositories.Abstractions.IMongoCrudRepository<Item> Repository, Item Item)> StoreAsync()
    {
        var repository = await Mongo.Factory().GetOrCreate<Item>();
        var item = await repository.AddAsync(new Item { Name = "pen", Count = 1, Part = new Part { Colour = "red", Size = 2 } });
        return (repository, item);
    }

    [Fact]
    public async Task InstructionsSetTheNamedPropertiesConvertedToTheirTypes()
    {
        var (repository, item) = await StoreAsync();

        // Count receives a long and Name a string; both must be stored after conversion.
        await repository.UpdateAsync(item.Id, new[] { new Change("Name", "pencil"), new Change("Count", 7L) });

        var stored = (await repository.FindAsync(item.Id))!;
        Assert.Equal(("pencil", 7), (stored.Name, stored.Count));
    }

    [Fact]
    public async Task BindingsMapAnInstructionOntoAnotherProperty()
    {
        var (repository, item) = await StoreAsync();
        var bindings = new PropertyBindings<Item>().Bind("title", e => e.Name);

        // "title" reaches Name through the binding, while the unbound "Count" still resolves by
        // its own name from the string "3".
        await repository.UpdateAsync(item.Id, new[] { new Change("title", "marker"), new Change("Count", "3") }, bindings);

        var stored = (await repository.FindAsync(item.Id))!;
        Assert.Equal(("marker", 3), (stored.Name, stored.Count));
    }

    [Fact]
    public async Task SelectorOverloadsChangeTheNestedPartAndStoreIt()
    {
        var (repository, item) = await StoreAsync();
        var bindings = new PropertyBindings<Part>().Bind("width", e => e.Size);

        await repository.UpdateAsync(item.Id, e => e.Part, new[] { new Change("Colour", "blue") });
        await repository.UpdateAsync(item.Id, e => e.Part, new[] { new Change("width", 9) }, bindings);
        // This patch reports no change, so the stored blue and 9 from the two calls above must
        // survive.
        await repository.UpdateAsync(item.Id, e => e.Part, p => new UpdateResult<Part>(p, false));

        var stored = (await repository.FindAsync(item.Id))!;
        Assert.Equal(("blue", 9), (stored.Part.Colour, stored.Part.Size));
    }

    [Fact]
    public async Task APatchReportingNoChangeWritesNothing()
    {
        var (repository, item) = await StoreAsync();

        // The patch changes the item in memory but returns false, so the repository must not save
        // it.
        await repository.UpdateAsync(item.Id, e =>
        {
            e.Name = "unsaved";
            return new UpdateResult<Item>(e, false);
        });

        Assert.Equal("pen", (await repository.FindAsync(item.Id))!.Name);
    }

    [Fact]
    public void InstructionsEqualToTheValuesReportNoChange()
    {
        var item = new Item { Name = "pen", Count = 1 };

        // "1" equals Count 1 after conversion, so an instruction list that matches the current
        // values reports no change.
        var result = PartialUpdater.UpdateFunc<Item>(new[] { new Change("Name", "pen"), new Change("Count", "1") })(item);

        Assert.False((bool)result);
        // DeletedAt is set to null and Count changes to 2, so the result reports a change and the
        // item itself is modified.
        Assert.True((bool)PartialUpdater.UpdateFunc<Item>(new[] { new Change("DeletedAt", null), new Change("Count", 2) })(item));
        Assert.Equal(2, item.Count);
    }

    [Fact]
    public void AnInstructionNamingNoPropertyIsRefused()
    {
        var update = PartialUpdater.UpdateFunc<Item>(new[] { new Change("Missing", 1) });

        // Building the function does not check names; the ArgumentException comes only when it is
        // applied to an item.
        Assert.Throws<ArgumentException>(() => update(new Item()));
    }
}
