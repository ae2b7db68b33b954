/*
 * Runs the example service in memory against a newly named database and checks over HTTP how
 * ObjectIds travel. A posted string becomes a stored ObjectId and comes back as a string. A route
 * value is bound as an ObjectId. Blank and unparsable author ids are also covered.
 */
using System.Net;
using System.Net.Http.Json;
using Cyvatra.Libraries.CSharp.Db.Mongo.Example;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Tests;

public class ExampleTests : IDisposable
{
    /// <summary>
    /// UseSetting overrides ConnectionStrings:Mongo, so each test class instance reaches its own
    /// database.
    /// </summary>
    private readonly WebApplicationFactory<Program> _example = new WebApplicationFactory<Program>()
        .WithWebHostBuilder(builder => builder.UseSetting("ConnectionStrings:Mongo", Mongo.ConnectionString()));

    public void Dispose() => _example.Dispose();

    /// <summary>
    /// Returns the status and the parsed body, so the response must be JSON even on errors.
    /// </summary>
    private async Task<(HttpStatusCode Status, JObject Body)> PostAsync(string authorId)
    {
        var response = await _example.CreateClient().PostAsJsonAsync("/notes", new { text = "hello", authorId });
        return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task APostedStringIdIsStoredAsAnObjectIdAndFoundByIt()
    {
        var authorId = ObjectId.GenerateNewId();

        var (status, body) = await PostAsync(authorId.ToString());
        // The response id is Show's string, and parsing it back shows it is a well-formed
        // ObjectId.
        var id = ObjectId.Parse(body["id"]!.Value<string>());
        var stored = await _example.Services.GetRequiredService<IMongoCrudFactory>().Get<Note>().FindAsync(id);
        var found = JObject.Parse(await _example.CreateClient().GetStringAsync($"/notes/{id}"));

        Assert.Equal(HttpStatusCode.Created, status);
        Assert.Equal(authorId, stored!.AuthorId);
        Assert.Equal(authorId.ToString(), found["authorId"]!.Value<string>());
        Assert.Equal("hello", found["text"]!.Value<string>());
    }

    [Fact]
    public async Task ARouteValueThatIsNoObjectIdGetsTheBindersErrorAndAMissingIdNotFound()
    {
        var client = _example.CreateClient();

        // The first route value fails the ObjectId binder and gets 400 with its message. The
        // second is a well-formed but unknown id, so it reaches Find and gets 404.
        var bad = await client.GetAsync("/notes/not-an-id");
        var missing = await client.GetAsync($"/notes/{ObjectId.GenerateNewId()}");

        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("Value must be an ObjectId.", await bad.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task ABlankIdIsNullForTheSerializerAndTextThatIsNoObjectIdKeepsTheDefault()
    {
        // The test expects a blank author id to give a model-state error under authorId and a 400.
        // Text that is not an ObjectId leaves AuthorId at ObjectId.Empty, and the note is still
        // created.
        var (blankStatus, blank) = await PostAsync(" ");
        var (textStatus, text) = await PostAsync("xyz");

        Assert.Equal(HttpStatusCode.BadRequest, blankStatus);
        Assert.NotNull(blank["errors"]!["authorId"]);
        Assert.Equal(HttpStatusCode.Created, textStatus);
        Assert.Equal(ObjectId.Empty.ToString(), text["authorId"]!.Value<string>());
    }
}
