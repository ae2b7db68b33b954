// The library's short example service: it does the host's part for the repository, the health check and
// ObjectId binding, and no more. Its connection string is the setting ConnectionStrings:Mongo
// (appsettings.json, or the environment variable ConnectionStrings__Mongo).
using Cyvatra.Libraries.CSharp.Db.Mongo.Api;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories;
using Cyvatra.Libraries.CSharp.Server.Health.Tools;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Mongo")!;

builder.Services.AddCyvatraMongoRepository(connectionString);
builder.Services.AddCyvatraMongoHealthCheckServices();
builder.Services.AddHealthChecks().AddCyvatraMongoHealthCheck(connectionString, CyvatraHealthCheckPolicy.Normal);
builder.Services.AddControllers(options => options.AddObjectIdBinder())
    .AddNewtonsoftJson(options => options.AddObjectIdJsonConverter());

var app = builder.Build();
app.MapControllers();
app.MapHealthChecks("/health");
app.Run();

public partial class Program;
