// The host's part, played by the stand-in host: load the Video Studio app and hand it requests.
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.VideoStudio;
using Dorravel.Workspace.StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
var web = builder.Build();
var accessor = web.Services.GetRequiredService<IHttpContextAccessor>();
var logs = web.Services.GetRequiredService<ILoggerFactory>();
var baseUrl = builder.Configuration["MediaBaseUrl"] ?? builder.Configuration["urls"]?.Split(';')[0] ?? "http://127.0.0.1:5080";
var host = new StandInHost(accessor, logs.CreateLogger("StandInHost"), baseUrl);
var studio = new VideoStudioApp(host, accessor, logs.CreateLogger<VideoStudioApp>());
var loaded = await host.InstallAndLoad(studio);
web.Logger.LogInformation("Video Studio: {Message}", loaded.Message);

// The X-User header names the signed-in user; without it, or for an unknown name, nobody is.
web.Use((context, next) =>
{
    if (host.Directory.SignIn(context.Request.Headers["X-User"]) is { } user) context.User = user;
    return next(context);
});

web.MapPost("/api/{command}", async (string command, HttpRequest request) =>
{
    var run = ComponentCommands.Find(studio, command);
    if (run == null) return Results.Json(ErrorCodes.Get().Generic().ACTION_NOT_FOUND.GetAPIResult(command), statusCode: 404);
    var body = request.ContentLength is > 0 ? await JsonSerializer.DeserializeAsync<JsonElement>(request.Body) : default;
    return Results.Json(await run(body.ValueKind == JsonValueKind.Undefined ? null : body));
});

// The media library's own upload, as the workspace's file manager does it: the body is the file.
web.MapPost("/media", async (HttpRequest request, string fileName) =>
{
    using var bytes = new MemoryStream();
    await request.Body.CopyToAsync(bytes);
    bytes.Position = 0;
    return Results.Json(await host.UploadMedia(bytes, fileName, request.ContentType ?? ""));
});

web.MapGet("/media/{id:guid}", (Guid id) =>
    host.Media.Find(id) is { } item ? Results.File(item.Bytes, item.MimeType, item.FileName) : Results.NotFound());

web.MapPost("/lifecycle/uninstall", async () =>
{
    var results = new List<APIResult>();
    foreach (var phase in Enum.GetValues<HWSUnInstallationPhase>()) results.Add(await studio.UnInstall(phase, host));
    return Results.Json(results);
});

web.MapPost("/lifecycle/update", async (string current, string target) => Results.Json(await studio.InstallUpdate(host, current, target)));

web.Run();
