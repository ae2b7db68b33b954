/*
 * Integration tests for the Mongo index synchronizer, run on Product records keyed by Code against
 * the database at Mongo.ConnectionString(). The constructor builds one Autofac container and
 * resolves three services from it: the synchronizer, the Product repository and the index builder.
 * Each test writes batches through UpdateAsync, passing a key selector and options. Most tests
 * then read every stored record back, keyed by Code, to check inserts, in-place updates and keys
 * left out of a batch; one checks the error raised when Mongo refuses a write.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Cyvatra.Libraries.CSCharp.Db.Mongo.DataTypes;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Mongo.Synchronizer.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

/// <summary>
/// Test document; the Id, Deleted and DeletedAt the tests read come from BaseMongoDataType.
/// </summary>
public class Product : BaseMongoDataType
{
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";
}

public class SynchronizerTests
{
    private readonly IMongoIndexSynchronizer<Product> _synchronizer;
    private readonly IMongoCrudRepository<Product> _repository;
    private readonly IMongoIndexBuilder _builder;

    public SynchronizerTests()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddCyvatraMongoRepository(Mongo.ConnectionString());
        var builder = new ContainerBuilder();
        builder.Populate(services);
        // Populate copies the service-collection registrations, including the repository added
        // above, into the Autofac builder before the synchronizer registrations are added and the
        // container is built.
        var container = builder.AddMongoIndexSynchronzier().Build();

        _synchronizer = container.Resolve<IMongoIndexSynchronizer<Product>>();
        _repository = container.Resolve<IMongoCrudFactory>().Get<Product>();
        _builder = container.Resolve<IMongoIndexBuilder>();
    }

    /// <summary>
    /// ChunkSize is kept small so that test batches of three to five items exceed it; concurrency
    /// is only switched on when a test asks for it.
    /// </summary>
    private static MongoIndexSynchronizerOptions Options(NonUpdatedHandlingPolicy policy, bool concurrent = false) => new()
    {
        ChunkSize = 2,
        AllowConcurrency = concurrent,
        ConcurrencyCount = 3,
        NonUpdatedHandling = policy
    };

    private static Product[] Batch(params string[] codes) =>
        codes.Select(code => new Product { Code = code, Name = "name " + code }).ToArray();

    /// <summary>
    /// ToDictionary throws on a repeated Code, so a batch that stored a key twice fails the test
    /// here.
    /// </summary>
    private async Task<Dictionary<string, Product>> StoredAsync() =>
        (await _repository.WhereAsync(e => true)).ToDictionary(e => e.Code);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task NewKeysAreInsertedAndStoredKeysUpdatedInPlace(bool concurrent)
    {
        // Storing "a" first with a different name means the batch must update that record, and its
        // Id is checked below.
        var kept = await _repository.AddAsync(new Product { Code = "a", Name = "old" });
        var batch = Batch("a", "b", "c", "d", "e");

        await _synchronizer.UpdateAsync(batch, e => e.Code, Options(NonUpdatedHandlingPolicy.Ignore, concurrent));

        var stored = await StoredAsync();
        // The sorted stored keys must equal a..e exactly, so every new key was inserted once and
        // nothing extra exists.
        Assert.Equal(batch.Select(e => e.Code), stored.Keys.Order());
        Assert.Equal(kept.Id, stored["a"].Id);
        Assert.All(batch, e => Assert.Equal(e.Name, stored[e.Code].Name));
    }

    [Theory]
    [InlineData(NonUpdatedHandlingPolicy.Ignore)]
    [InlineData(NonUpdatedHandlingPolicy.SoftRemoval)]
    [InlineData(NonUpdatedHandlingPolicy.HardRemoval)]
    public async Task StoredKeysMissingFromTheBatchAreHandledByThePolicy(NonUpdatedHandlingPolicy policy)
    {
        await _synchronizer.UpdateAsync(Batch("a", "b", "c"), e => e.Code, Options(policy));

        // The second run leaves out "c", which the first run stored, so the policy decides what
        // happens to it.
        await _synchronizer.UpdateAsync(Batch("a", "b"), e => e.Code, Options(policy));

        var stored = await StoredAsync();
        Assert.False(stored["a"].Deleted);
        switch (policy)
        {
            case NonUpdatedHandlingPolicy.Ignore:
                Assert.False(stored["c"].Deleted);
                break;
            case NonUpdatedHandlingPolicy.SoftRemoval:
                Assert.True(stored["c"].Deleted);
                // DeletedAt must be recent, so soft removal stamps it when the record is marked.
                Assert.True(DateTimeOffset.UtcNow - stored["c"].DeletedAt < TimeSpan.FromMinutes(1));
                break;
            default:
                // Hard removal deletes the document itself rather than flagging it.
                Assert.False(stored.ContainsKey("c"));
                break;
        }
    }

    [Fact]
    public async Task AnEmptyBatchChangesNothing()
    {
        await _synchronizer.UpdateAsync(Batch("a"), e => e.Code, Options(NonUpdatedHandlingPolicy.HardRemoval));

        // Even under HardRemoval, an empty batch must not remove "a".
        await _synchronizer.UpdateAsync(Batch(), e => e.Code, Options(NonUpdatedHandlingPolicy.HardRemoval));

        Assert.Equal(new[] { "a" }, (await StoredAsync()).Keys);
    }

    [Fact]
    public async Task ARefusedWriteEndsInTheSynchronizersException()
    {
        // A unique index on Name, plus a second item that copies the first item's name, makes
        // Mongo refuse the write.
        await _builder.CreateUniqIndexAsync(_repository.RawCollection, e => e.Name);
        var batch = Batch("a", "b");
        batch[1].Name = batch[0].Name;

        var failure = await Assert.ThrowsAsync<Exception>(() =>
            _synchronizer.UpdateAsync(batch, e => e.Code, Options(NonUpdatedHandlingPolicy.Ignore)));

        // The failure surfaces as a plain Exception with this message.
        Assert.Equal("Problem with save to mongo.", failure.Message);
    }
}
