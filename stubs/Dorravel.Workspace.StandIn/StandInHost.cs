// Stand-in for the workspace host: the component context it hands a component, serving the
// database, media library, users and policies, speech, background jobs, realtime (to the log)
// and HTTP, all in memory. Actions it does not serve go to the loaded component's commands.
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.FileStorage;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.Authorization;
using Dorravel.Workspace.Abstractions.Providers.BackgroundJobs;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.FileSystem;
using Dorravel.Workspace.Abstractions.Providers.Media;
using Dorravel.Workspace.Abstractions.Providers.Speech;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using HostActions = Dorravel.Workspace.Abstractions.Core.Actions;
using static Dorravel.Workspace.StandIn.Answers;

namespace Dorravel.Workspace.StandIn;

public class StandInHost : IComponentContext, IComponentActions, IRealtimePublisher, IInstallationStorage, IHttpGateway
{
    public const string RegisterRecurringJob = "HWS_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";
    private static readonly HttpClient Client = new();

    private readonly IHttpContextAccessor _accessor;
    private readonly ILogger _logger;
    private readonly string _installationFolder;
    private readonly Dictionary<string, Func<object?, APIResult>> _served;
    private DorravelWorkspaceAppBase? _component;

    public StandInHost(IHttpContextAccessor accessor, ILogger logger, string mediaBaseUrl, string? installationFolder = null, string? directoryFile = null)
    {
        _accessor = accessor;
        _logger = logger;
        _installationFolder = installationFolder ?? AppContext.BaseDirectory;
        Directory = new StandInDirectory(directoryFile ?? Path.Combine(AppContext.BaseDirectory, "directory.json"));
        Media = new StandInMediaLibrary(mediaBaseUrl);
        Jobs = new StandInJobs(request => RunAction(request), logger);
        var database = HostActions.Get().Provider().Database();
        var media = HostActions.Get().Provider().Media();
        var authentication = HostActions.Get().Provider().Authentication();
        var speech = HostActions.Get().Provider().Speech();
        _served = new(StringComparer.Ordinal)
        {
            [HostActions.Get().Core().IsInitialized] = _ => SuccessCodes.Get().Core().IS_INITIALIZED.GetAPIResult(true),
            [database.GetRecords] = data => Database.GetRecords(As<GetRecordsModel>(data)),
            [database.InsertRecord] = data => Database.Insert(As<InsertRecordModel>(data)),
            [database.UpdateRecordById] = data => Database.Update(As<UpdateRecordByIdModel>(data)),
            [database.DeleteRecordById] = data => Database.Delete(As<DeleteRecordByIdModel>(data)),
            [database.DeleteRecordsByIds] = data => Database.Delete(As<DeleteRecordsByIdsModel>(data)),
            [database.AddAttribute] = data => Database.AddAttribute(As<AddAttributeModel>(data)),
            [database.CreateCollectionUsingDefinitionFileObject] = data => Database.CreateCollection(As<CreateCollectionUsingDefinitionFileObjectModel>(data)),
            [database.InsertCollectionInformation] = data => Database.InsertInformation(As<InsertCollectionInformationModel>(data)),
            [database.DeleteCollectionInformation] = data => Database.DeleteInformation(As<DeleteCollectionInformationModel>(data)),
            [database.DeleteCollection] = data => Database.DeleteCollection(As<DeleteCollectionModel>(data)),
            [MediaLibraryActions.GetFolders] = data => Media.GetFolders(As<Dictionary<string, object?>>(data)),
            [MediaLibraryActions.CreateFolder] = data => Media.CreateFolder(As<Dictionary<string, object?>>(data)),
            [MediaLibraryActions.GetMediaById] = data => Media.GetById(As<GetMediaByIdModel>(data).Id),
            [media.Download] = data => Media.Download(As<DownloadMediaModel>(data).Id),
            [media.GetMediaUrlById] = data => Media.Url(As<GetMediaUrlByIdModel>(data).Id),
            [media.DeleteMedia] = data => Media.Delete(As<DeleteMediaModel>(data).Id),
            [authentication.GetUserId] = data => Directory.UserOf(As<GetUserIdModel>(data).User) is { } user ? Done(user.Id) : Refused("USER_NOT_FOUND"),
            [authentication.FindUserIdByEmail] = data => Directory.FindByEmail(As<FindUserIdByEmailModel>(data).Email) is { } user ? Done(user.Id) : Refused("USER_NOT_FOUND"),
            [authentication.GetUsersByIds] = data => Done(Directory.ByIds(As<GetUsersByIdsModel>(data))),
            [authentication.ListUsers] = data => Done(Directory.Page(As<ListUsersModel>(data))),
            [CurrentOrganizationRecords.GetOrganizationIdAction] = _ => CurrentUser is { } user ? Done(user.Organization) : Refused("NOT_SIGNED_IN"),
            [HostActions.Get().Provider().Authorization().IsActionAllowed] = data => CurrentUser is { } user
                && (user.IsRoot || user.Policies.Contains(As<IsActionAllowedModel>(data).ActionName)) ? Done(true) : Refused("ACTION_NOT_ALLOWED"),
            [speech.ListVoices] = data => Speech.ListVoices(As<SpeechVoicesRequestModel>(data)),
            [speech.Synthesize] = data => Speech.Synthesize(As<SpeechSynthesizeRequestModel>(data)),
            [RegisterRecurringJob] = data => Jobs.Register(As<RunReccuringBackgoundJobModel>(data)),
        };
    }

    public StandInDatabase Database { get; } = new();
    public StandInMediaLibrary Media { get; }
    public StandInDirectory Directory { get; }
    public StandInSpeech Speech { get; } = new();
    public StandInJobs Jobs { get; }

    public IComponentActions Actions => this;
    public IRealtimePublisher Realtime => this;
    public IInstallationStorage Storage => this;
    public IHttpGateway Http => this;
    public WorkspaceEnvironment Environment => new() { OrganizationId = Directory.WorkspaceOrganization };

    public bool IsProviderAvailable(DorravelWorkspaceProviderType provider) => true;

    /// <summary>The signed-in user of the request being served; null outside a request or when signed out.</summary>
    private StandInDirectory.User? CurrentUser => Directory.UserOf(_accessor.HttpContext?.User);

    /// <summary>Installs the component through its three phases, loads it, and hands it the actions this host does not serve.</summary>
    public async Task<APIResult> InstallAndLoad(DorravelWorkspaceAppBase component)
    {
        _component = component;
        foreach (var phase in Enum.GetValues<HWSInstallationPhase>())
        {
            var result = await component.Install(phase, this);
            if (!result.Success) return result;
        }
        component.Load();
        return component.Status!;
    }

    public async Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request, Dictionary<string, object>? user = null)
    {
        if (_served.TryGetValue(request.Action, out var serve)) return serve(request.Data);
        if (_component != null && ComponentCommands.Find(_component, request.Action) is { } command) return await command(request.Data);
        return ErrorCodes.Get().Generic().ACTION_NOT_FOUND.GetAPIResult(request.Action);
    }

    public Task<APIResult> RunFormAction(DorravelWorkspaceComponentFormActionRequest request) =>
        Task.FromResult(request.Action == HostActions.Get().Provider().Media().UploadMedia
            ? Media.Upload(request.FormFile, As<Dictionary<string, object?>>(request.Data), CurrentUser?.Id)
            : ErrorCodes.Get().Generic().ACTION_NOT_FOUND.GetAPIResult(request.Action));

    /// <summary>The media library's own upload, as the workspace's file manager does it, for the signed-in user.</summary>
    public Task<APIResult> UploadMedia(Stream content, string fileName, string contentType) => RunFormAction(new DorravelWorkspaceComponentFormActionRequest
    {
        Action = HostActions.Get().Provider().Media().UploadMedia,
        Data = new Dictionary<string, object?> { ["FileName"] = fileName, ["Visibility"] = "Private" },
        FormFile = new FormFile(content, 0, content.Length, "FormFile", fileName) { Headers = new HeaderDictionary(), ContentType = contentType },
    });

    public Task PublishAsync(string topic, object payload)
    {
        _logger.LogInformation("[Realtime] {Topic} {Payload}", topic, JsonSerializer.Serialize(payload));
        return Task.CompletedTask;
    }

    public Task PublishToOrganizationAsync(Guid organizationId, string topic, object payload)
    {
        _logger.LogInformation("[Realtime] organization {Organization} {Topic} {Payload}", organizationId, topic, JsonSerializer.Serialize(payload));
        return Task.CompletedTask;
    }

    public string ReadFileFromInstallation(string fileName) => File.ReadAllText(Path.Combine(_installationFolder, fileName));

    public async Task<HttpFileResult> GetAsync(string url)
    {
        using var response = await Client.GetAsync(url);
        return new HttpFileResult { IsSuccessStatusCode = response.IsSuccessStatusCode, ContentBytes = await response.Content.ReadAsByteArrayAsync() };
    }

    /// <summary>A request's data as the model an action takes: as it is, or through its JSON.</summary>
    private static T As<T>(object? data) where T : new() => data switch
    {
        T typed => typed,
        null => new T(),
        JsonElement element => element.Deserialize<T>()!,
        _ => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(data))!,
    };
}
