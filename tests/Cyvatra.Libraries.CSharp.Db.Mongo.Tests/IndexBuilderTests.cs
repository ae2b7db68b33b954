/*
 * Drives the index builder against a new database for each test and reads the created indexes back
 * from the server by name. It checks every index kind with its expected name and key, and that a
 * unique index refuses a duplicate. It checks that only a conflicting index is replaced. It checks
 * that an empty combined index is refused before any request.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

public class IndexBuilderTests
{
    private readonly IMongoCrudFactory _factory;
    private readonly IMongoIndexBuilder _builder;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own provider and its own
    /// database.
    /// </summary>
    public IndexBuilderTests()
    {
        var services = Mongo.Services();
        _factory = services.GetRequiredService<IMongoCrudFactory>();
        _builder = services.GetRequiredService<IMongoIndexBuilder>();
    }

    /// <summary>
    /// Lists the collection's indexes and keys each index description by its name field.
    /// </summary>
    private static async Task<Dictionary<string, BsonDocument>> IndexesAsync(IMongoCollection<Item> raw) =>
        (await (await raw.Indexes.ListAsync()).ToListAsync()).ToDictionary(e => e["name"].AsString);

    [Fact]
    public async Task EveryKindOfIndexIsCreatedUnderTheNameTheBuilderGives()
    {
        var raw = _factory.GetCollection<Item>();
        // The 2dsphere index is built on a second collection, named spheres, apart from the 2d
        // index on the same field.
        var spheres = _factory.GetCollection<Item>("spheres");

        await _builder.CreateIndexAsync(raw, e => e.Part.Colour);
        await _builder.CreateIndexAsync(raw, "Count");
        // A null name makes the builder join the field paths with an underscore, which gives
        // Name_Part.Colour below.
        await _builder.CreateCombinedIndexAsync(raw, null, e => e.Name, e => e.Part.Colour);
        await _builder.CreateTtlIndexAsync(raw, e => e.CreatedAt, TimeSpan.FromHours(1));
        await _builder.CreateUniqIndexAsync(raw, e => e.Name);
        await _builder.CreateTextIndexAsync(raw, e => e.Name);
        await _builder.CreateGeo2DIndexAsync(raw, e => e.Location);
        await _builder.CreateGeo2DSphereIndexAsync(spheres, e => e.Location);

        var indexes = await IndexesAsync(raw);
        // Nested fields are indexed by their dotted path, and a plain index has ascending order,
        // so its key value is 1.
        Assert.Equal(new BsonDocument("Part.Colour", 1), indexes["Part.Colour"]["key"]);
        Assert.Equal(new BsonDocument("Count", 1), indexes["Count"]["key"]);
        Assert.Equal(new BsonDocument { { "Name", 1 }, { "Part.Colour", 1 } }, indexes["Name_Part.Colour"]["key"]);
        // The TTL and text indexes are named TTL and Search from RepositoryIndexes, not after
        // their field. One hour gives expireAfterSeconds 3600.
        Assert.Equal(new BsonDocument("CreatedAt", 1), indexes["TTL"]["key"]);
        Assert.Equal(3600, indexes["TTL"]["expireAfterSeconds"].ToInt64());
        Assert.True(indexes["Name"]["unique"].AsBoolean);
        // The test expects the text index the builder makes to carry this default language.
        Assert.Equal("russian", indexes["Search"]["default_language"].AsString);
        Assert.Equal(new BsonDocument("Location", "2d"), indexes["Location"]["key"]);
        Assert.Equal(new BsonDocument("Location", "2dsphere"), (await IndexesAsync(spheres))["Location"]["key"]);
    }

    [Fact]
    public async Task AUniqueIndexRefusesASecondEntityWithTheSameValue()
    {
        var repository = _factory.Get<Item>();
        await _builder.CreateUniqIndexAsync(repository.RawCollection, e => e.Name);
        await repository.AddAsync(new Item { Name = "pen" });

        // The second insert with the same Name must fail as a bulk write error.
        var refused = await Assert.ThrowsAsync<MongoBulkWriteException<Item>>(() => repository.AddAsync(new Item { Name = "pen" }));

        // The one write error must carry code 11000, and only the first item may remain.
        Assert.Equal(11000, refused.WriteErrors.Single().Code);
        Assert.Equal(1, await repository.CountAsync());
    }

    [Fact]
    public async Task AnIndexOptionsConflictReplacesOnlyTheConflictingIndex()
    {
        var raw = _factory.GetCollection<Item>();
        await _builder.CreateIndexAsync(raw, "Count");
        await _builder.CreateUniqIndexAsync(raw, e => e.Part.Size);
        await _builder.CreateIndexAsync(raw, e => e.Name);

        // A unique Name clashes with the plain Name index, and a TTL index on Count clashes with
        // the plain Count index. The expected set shows both replaced while Part.Size stays
        // untouched.
        await _builder.CreateUniqIndexAsync(raw, e => e.Name);
        await _builder.CreateTtlIndexAsync(raw, e => e.Count, TimeSpan.FromHours(1));

        var indexes = await IndexesAsync(raw);
        Assert.Equal(new[] { "_id_", "Part.Size", "Name", "TTL" }.ToHashSet(), indexes.Keys.ToHashSet());
        Assert.True(indexes["Name"]["unique"].AsBoolean);
        Assert.True(indexes["Part.Size"]["unique"].AsBoolean);
    }

    [Fact]
    public async Task ACombinedIndexWithNoFieldsIsRefusedBeforeAnythingIsSent()
    {
        var raw = _factory.GetCollection<Item>();

        // With no field selectors the builder throws ArgumentNullException. The empty collection
        // list shows nothing reached the database, not even a collection creation.
        await Assert.ThrowsAsync<ArgumentNullException>(() => _builder.CreateCombinedIndexAsync(raw, null));

        Assert.Empty(await (await _factory.GetDatabase().ListCollectionNamesAsync()).ToListAsync());
    }
}
