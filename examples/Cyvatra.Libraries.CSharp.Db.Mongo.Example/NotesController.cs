/*
 * Exposes notes over HTTP. A POST gets the repository from the factory, creating the collection if
 * needed, stores the note and answers 201 with a link to Find. A GET reads by ObjectId and answers
 * 404 when nothing is stored. Show turns both ObjectIds into strings for the response.
 */
using Cyvatra.Libraries.CSCharp.Db.Mongo.DataTypes;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Example;

public class Note : BaseMongoDataType
{
    public string Text { get; set; } = "";

    public ObjectId AuthorId { get; set; }
}

[ApiController]
[Route("notes")]
public class NotesController(IMongoCrudFactory factory) : ControllerBase
{
    [HttpPost]
    public async Task<IActionResult> Add(Note note)
    {
        var notes = await factory.GetOrCreate<Note>();
        await notes.AddAsync(note);
        return CreatedAtAction(nameof(Find), new { id = note.Id }, Show(note));
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Find(ObjectId id)
    {
        var note = await factory.Get<Note>().FindAsync(id);
        return note is null ? NotFound() : Ok(Show(note));
    }

    private static object Show(Note note) => new { Id = note.Id.ToString(), note.Text, AuthorId = note.AuthorId.ToString() };
}
