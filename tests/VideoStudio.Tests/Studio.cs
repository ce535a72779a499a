/*
 * Runs the app in-process for tests. Start builds a host and the app around one shared
 * HttpContextAccessor and requires install and load to succeed. Call replaces that accessor's
 * HttpContext with a fresh request for the named user, finds the component command by name and
 * runs it with the payload serialized to JSON. Ok is Call plus a failing assertion, and the seed
 * helpers chain Ok calls as the user who creates the data. Rows and Patch go to the host's
 * database directly under the app's collection prefix, for reading or forcing state. The assembly
 * attribute makes tests run one at a time.
 */
using System.Security.Claims;
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.VideoStudio;
using Dorravel.Workspace.StandIn;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VideoStudio.Tests;

/// <summary>The app as the example starts it: a stand-in host, installed and loaded, one signed-in user a call.</summary>
public sealed class Studio
{
    /// <summary>
    /// The first Studio built in the process. ??= sets it only while it is still null, so later
    /// instances never replace it.
    /// </summary>
    public static Studio? First { get; private set; }

    /// <summary>
    /// Shared by the host and the app. SignIn swaps its HttpContext, so every later command runs as
    /// that user until the next sign-in.
    /// </summary>
    public HttpContextAccessor Accessor { get; } = new();
    public StandInHost Host { get; }
    public VideoStudioApp App { get; }

    private Studio()
    {
        // The host gets the accessor, a logger that discards everything, and the base address that
        // asset URLs start with.
        Host = new StandInHost(Accessor, NullLogger.Instance, "http://127.0.0.1:5080");
        App = new VideoStudioApp(Host, Accessor, NullLogger<VideoStudioApp>.Instance);
        First ??= this;
    }

    public static async Task<Studio> Start()
    {
        var studio = new Studio();
        // Commands work only after install and load, so a failure here stops the test before any
        // command runs.
        Assert.True((await studio.Host.InstallAndLoad(studio.App)).Success);
        return studio;
    }

    /// <summary>A fresh request of the named user (null or unknown: nobody signed in).</summary>
    public void SignIn(string? user) =>
        Accessor.HttpContext = new DefaultHttpContext { User = Host.Directory.SignIn(user) ?? new ClaimsPrincipal() };

    public async Task<Reply> Call(string? user, string command, object? payload = null)
    {
        SignIn(user);
        // An unknown command name throws and names the command, instead of coming back as a failed
        // reply.
        var run = ComponentCommands.Find(App, command) ?? throw new InvalidOperationException(command);
        // A null payload reaches the command as null rather than a JSON null element. Anonymous
        // objects serialize with their property names as written.
        return new Reply(await run(payload == null ? null : JsonSerializer.SerializeToElement(payload)));
    }

    public async Task<Reply> Ok(string? user, string command, object? payload = null)
    {
        var reply = await Call(user, command, payload);
        // The failure message shows the command, its error code and the additional error
        // information.
        Assert.True(reply.Success, $"{command}: {reply.Code} {reply.Result.AdditionalErrorInformation}");
        return reply;
    }

    /// <summary>
    /// Signs in first so the upload runs as that user. The reply's Data is returned as a string:
    /// the media id that Image passes on to AddAsset.
    /// </summary>
    public async Task<string> Upload(string user, byte[] bytes, string fileName, string contentType)
    {
        SignIn(user);
        using var stream = new MemoryStream(bytes);
        return (await Host.UploadMedia(stream, fileName, contentType)).Data!.ToString()!;
    }

    /// <summary>Rows of a collection as the host's database holds them.</summary>
    public async Task<List<JsonElement>> Rows(string collection, string? column = null, object? value = null)
    {
        // One search item filters on the given column's value. With no column, all rows of the
        // collection are read.
        var result = await Host.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "HWS_APP_VIDEO_STUDIO_" + collection,
                Parameters = column == null ? new() : new() { new DatabaseQuerySearchItem { Name = column, Value = value } },
            },
        });
        // A failed read yields an empty list, so the Assert.Empty checks cannot tell a failed read
        // from an empty collection.
        return result.Success ? JsonSerializer.SerializeToElement(result.Data).EnumerateArray().ToList() : new();
    }

    /// <summary>
    /// Writes the given fields onto one row, for example null to clear a project's Voice. The id
    /// must parse as a GUID or Guid.Parse throws.
    /// </summary>
    public Task<APIResult> Patch(string collection, string id, Dictionary<string, object?> data) =>
        Host.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().UpdateRecordById,
            Data = new UpdateRecordByIdModel { Collection = "HWS_APP_VIDEO_STUDIO_" + collection, Id = Guid.Parse(id), Data = data },
        });

    /// <summary>
    /// extra overrides or adds fields through Merge, e.g. a GlossaryId or Colors.
    /// </summary>
    public async Task<string> Kit(string name = "Acme", object? extra = null) =>
        (await Ok("maya", "SaveBrandKit", Merge(new { Name = name, DefaultVoice = "en-US-Ava" }, extra))).Id;

    /// <summary>
    /// A new project starts at version 1, which is why the first timeline save names Version 1.
    /// </summary>
    public async Task<string> Project(string name = "Launch", object? extra = null) =>
        (await Ok("maya", "SaveProject", Merge(new { Name = name, Voice = "en-US-Ava" }, extra))).Id;

    /// <summary>
    /// Uploads a 4x2 PNG, adds it to the project and returns the asset id.
    /// </summary>
    public async Task<string> Image(string user, string projectId) =>
        (await Ok(user, "AddAsset", new { ProjectId = projectId, MediaId = await Upload(user, Bytes.Png(4, 2), "a.png", "image/png") })).Id;

    /// <summary>A project with one 4-second scene holding a text clip, at version 2.</summary>
    public async Task<(string Project, JsonElement Timeline)> ProjectWithScene(object? projectFields = null)
    {
        var project = await Project("Launch", projectFields);
        // Saving against version 1 moves the project to version 2.
        var saved = await Ok("maya", "SaveTimeline", new
        {
            ProjectId = project, Version = 1,
            Scenes = new[] { new { Name = "Intro", Duration = 4, Clips = new[] { new { Type = "text", Props = new { text = "Hello" } } } } },
        });
        // The saved timeline, holding the generated scene and clip ids that later saves refer to.
        return (project, saved.Data);
    }

    /// <summary>
    /// Looks up the user's id by username. First throws if no such user exists.
    /// </summary>
    public async Task Grant(string projectId, string user) =>
        await Ok("maya", "AddProjectMember", new { ProjectId = projectId, UserId = Host.Directory.Users.First(u => u.Username == user).Id });

    /// <summary>
    /// Serializes both objects to JSON objects, and second's keys replace first's. DeepClone is
    /// needed because a JsonNode that already has a parent cannot be attached to another. Example:
    /// Merge({Name="Launch", Voice="en-US-Ava"}, {Voice=""}) gives Voice "".
    /// </summary>
    public static object Merge(object first, object? second)
    {
        var merged = JsonSerializer.SerializeToNode(first)!.AsObject();
        if (second != null)
            foreach (var (key, value) in JsonSerializer.SerializeToNode(second)!.AsObject().ToList())
                merged[key] = value?.DeepClone();
        return merged;
    }
}

/// <summary>
/// Read-only view of a command reply. Data is serialized again on each access, and both Id and the
/// indexer throw KeyNotFoundException when the property is missing.
/// </summary>
public sealed record Reply(APIResult Result)
{
    public bool Success => Result.Success;
    public string? Code => Result.ErrorCode;
    /// <summary>
    /// Never null, so detail comparisons work when there is no additional information.
    /// </summary>
    public string Detail => Result.AdditionalErrorInformation ?? "";
    public string? Message => Result.Message;
    public JsonElement Data => JsonSerializer.SerializeToElement(Result.Data);
    public string Id => Data.GetProperty("Id").ToString();
    public JsonElement this[string name] => Data.GetProperty(name);
}
