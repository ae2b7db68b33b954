/*
 * Exercises a repository taken from a new factory and database in each test. It covers collection
 * naming and settings handlers, creation on demand, reads and queries, patches and deletes. It
 * also covers how timestamps and soft-deletion fields are stored. Most tests start from
 * StoreTwoAsync's two items: first with Count 1 and second with Count 2.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Tools;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

public class RepositoryTests
{
    /// <summary>
    /// Sets the client's application name, so a test can see that the handler ran on the settings
    /// the client was built from.
    /// </summary>
    private sealed class NamingHandler : IMongoConnectionSettingsHandler
    {
        public void Configure(MongoConnectionSettings settings) => settings.ClientSettings.ApplicationName = "configured";
    }

    private static async Task<(IMongoCrudRepository<Item> Repository, Item First, Item Second)> StoreTwoAsync()
    {
        var repository = await Mongo.Factory().GetOrCreate<Item>();
        var first = await repository.AddAsync(new Item { Name = "first", Count = 1 });
        // The second item goes through the list overload, whose single result is taken with
        // Single.
        var second = (await repository.AddAsync(new[] { new Item { Name = "second", Count = 2 } })).Single();
        return (repository, first, second);
    }

    [Fact]
    public async Task GetOrCreateMakesTheCollectionNamedByTheTypeAndAppliesTheHandlers()
    {
        var factory = Mongo.Factory(services => services.AddSingleton<IMongoConnectionSettingsHandler, NamingHandler>());

        var repository = await factory.GetOrCreate<Item>();
        var names = await (await factory.GetDatabase().ListCollectionNamesAsync()).ToListAsync();

        // GetOrCreate made exactly one collection, named after the type.
        Assert.Equal(new[] { "Item" }, names);
        Assert.Equal("Item", repository.RawCollection.CollectionNamespace.CollectionName);
        Assert.Equal("Item", factory.Get<Item>().RawCollection.CollectionNamespace.CollectionName);
        // GetCollection with a name overrides the type's name.
        Assert.Equal("other", factory.GetCollection<Item>("other").CollectionNamespace.CollectionName);
        // The handler's application name reached the client's settings.
        Assert.Equal("configured", factory.GetDatabase().Client.Settings.ApplicationName);
    }

    [Fact]
    public async Task GetOrCreateLeavesAnExistingCollection()
    {
        var factory = Mongo.Factory();
        await factory.GetOrCreate<Item>("shared");

        // A second GetOrCreate on an existing collection must neither fail nor add documents.
        var repository = await factory.GetOrCreate<Item>("shared");

        Assert.Equal(0, await repository.CountAsync());
    }

    [Fact]
    public async Task AddedEntitiesAreReadBack()
    {
        var (repository, first, second) = await StoreTwoAsync();

        // AddAsync must fill in a non-empty Id on the returned entity.
        Assert.NotEqual(ObjectId.Empty, first.Id);
        Assert.Equal("first", (await repository.FindAsync(first.Id))!.Name);
        // An unknown id gives null rather than an exception.
        Assert.Null(await repository.FindAsync(ObjectId.GenerateNewId()));
        Assert.Equal(second.Id, (await repository.FindAsync(e => e.Count == 2))!.Id);
        Assert.Equal(new[] { "second" }, (await repository.WhereAsync(e => e.Count > 1)).Select(e => e.Name));
        // ToHashMapAsync keys the entities by the selector, and the values are ordered because
        // dictionary order is not fixed.
        Assert.Equal(new[] { "first", "second" }, (await repository.ToHashMapAsync(e => e.Id)).Values.Select(e => e.Name).Order());
        Assert.Equal(2, await repository.CountAsync());
        Assert.Equal(1, await repository.CountAsync(e => e.Name == "first"));
        Assert.Equal(2, repository.LikeQuery().Count(e => e.Count > 0));
    }

    [Fact]
    public async Task AnyAllAndIsExistAnswerOnTheStoredEntities()
    {
        var (repository, first, _) = await StoreTwoAsync();

        Assert.True(await repository.AnyAsync(e => e.Count == 2));
        Assert.False(await repository.AnyAsync(e => e.Count == 3));
        Assert.True(await repository.AllAsync(e => e.Count > 0));
        // All fails here because first has Count 1.
        Assert.False(await repository.AllAsync(e => e.Count > 1));
        Assert.True(await repository.IsExistAsync(first.Id));
        Assert.False(await repository.IsExistAsync(ObjectId.GenerateNewId()));
        // IsExistAsync has both an id and a predicate overload, and no item is named third.
        Assert.False(await repository.IsExistAsync(e => e.Name == "third"));
    }

    [Fact]
    public async Task PatchesAreStored()
    {
        var (repository, first, second) = await StoreTwoAsync();

        var patched = await repository.UpdateAsync(first.Id, e => { e.Name = "patched"; });
        // The predicate overload patches every match, so 10 is added to both counts: 1 becomes 11
        // and 2 becomes 12.
        var all = await repository.UpdateAsync(e => e.Count > 0, e => e.Count += 10);

        Assert.Equal("patched", patched.Name);
        Assert.Equal("patched", (await repository.FindAsync(first.Id))!.Name);
        Assert.Equal(new[] { 11, 12 }, all.Select(e => e.Count).Order());
        Assert.Equal(12, (await repository.FindAsync(second.Id))!.Count);
        // Patching an unknown id returns null instead of throwing.
        Assert.Null(await repository.UpdateAsync(ObjectId.GenerateNewId(), e => { e.Name = "none"; }));
    }

    [Fact]
    public async Task APatchThatAnswersFalseWritesNothing()
    {
        var (repository, first, _) = await StoreTwoAsync();

        // A patch returning false keeps its change only in the returned object. Nothing is
        // written, as the reread below shows.
        var returned = await repository.UpdateAsync(first.Id, e =>
        {
            e.Name = "unsaved";
            return false;
        });

        Assert.Equal("unsaved", returned.Name);
        Assert.Equal("first", (await repository.FindAsync(first.Id))!.Name);
    }

    [Fact]
    public async Task DeletesRemoveWhatIsThereAndAnswerFalseForWhatIsNot()
    {
        var (repository, first, second) = await StoreTwoAsync();
        var third = await repository.AddAsync(new Item { Name = "third", Count = 3 });
        var fourth = await repository.AddAsync(new Item { Name = "fourth", Count = 4 });

        // Deleting the same id twice answers true, then false.
        Assert.True(await repository.DeleteAsync(first.Id));
        Assert.False(await repository.DeleteAsync(first.Id));
        Assert.True(await repository.DeleteAsync(e => e.Name == "second"));
        Assert.False(await repository.DeleteAsync(e => e.Name == "second"));
        // Deleting by entity and by a list of entities must also answer true while the items are
        // still stored.
        Assert.True(await repository.DeleteAsync(third));
        Assert.True(await repository.DeleteAsync(new[] { fourth }));
        // Both ids are already removed, so this list delete answers false.
        Assert.False(await repository.DeleteAsync(new[] { second.Id, fourth.Id }));
        Assert.Equal(0, await repository.CountAsync());
    }

    [Fact]
    public async Task TimestampsAndSoftDeletionAreStoredAndReadBack()
    {
        var repository = await Mongo.Factory().GetOrCreate<Item>();
        // The non-zero offset shows whether the offset survives storage.
        var deletedAt = new DateTimeOffset(2026, 3, 4, 5, 6, 7, 891, TimeSpan.FromHours(3));
        var item = await repository.AddAsync(new Item { Name = "gone", Deleted = true, DeletedAt = deletedAt });

        var stored = (await repository.FindAsync(item.Id))!;
        // The raw document is read as BsonDocument to see how DeletedAt is actually stored.
        var raw = await repository.RawCollection.Database.GetCollection<BsonDocument>("Item").Find(new BsonDocument()).SingleAsync();

        Assert.True(stored.Deleted);
        Assert.Equal(deletedAt, stored.DeletedAt);
        Assert.Equal(deletedAt.Offset, stored.DeletedAt!.Value.Offset);
        // DeletedAt must be stored as a BSON string, and the offset must come back unchanged
        // above.
        Assert.Equal(BsonType.String, raw["DeletedAt"].BsonType);
        Assert.Equal(DateTimeKind.Utc, stored.CreatedAt.Kind);
        // Dividing ticks by 10,000 compares at millisecond precision, because BSON dates keep only
        // milliseconds. For example, ticks ending 1234567 and 1230000 give the same quotient.
        Assert.Equal(item.CreatedAt.Ticks / 10_000, stored.CreatedAt.Ticks / 10_000);
        Assert.Equal(item.UpdatedAt.Ticks / 10_000, stored.UpdatedAt.Ticks / 10_000);
    }
}
