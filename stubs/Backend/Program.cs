// Stand-in for the real EvriTro backend and token service, for development and testing only; not the real service.
using EvriTro.Services;

// One fixed address; the program reaches it with EVRITRO_SERVER_URL=http://127.0.0.1:5280.
const string Url = "http://127.0.0.1:5280";

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(Url);
var app = builder.Build();

var files = DatabaseFiles.Build(Path.Combine(AppContext.BaseDirectory, "stand-in-data"), app.Logger);

app.MapAuthEndpoints();

app.MapPost("/api/db/check", (UpdateCheckRequest request) =>
{
    var data = files.Check(request);
    app.Logger.LogInformation("Update check from version '{Client}': has_update={HasUpdate}, latest {Latest}",
        request.CurrentVersion, data.HasUpdate, data.LatestVersion);
    return Results.Json(new UpdateCheckResponse { Result = true, Data = data });
});

// Content-Length is set from the byte array.
app.MapGet("/api/db/files/{name}", (string name) =>
    files.Get(name) is { } file
        ? Results.Bytes(file.Content, "application/octet-stream", file.Name)
        : Results.NotFound());

app.MapGospelEndpoints(files);

app.Logger.LogInformation("EvriTro stand-in on {Url}, data version {Version}", Url, files.LatestVersion);
app.Run();
