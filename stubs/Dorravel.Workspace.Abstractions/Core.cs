// Stand-in for the workspace host's library (Dorravel.Workspace.Abstractions): results, codes,
// the component contract and the context the host hands a component.
using System.Security.Claims;
using Dorravel.Workspace.Abstractions.Core.Builders;
using Dorravel.Workspace.Abstractions.FileStorage;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers;
using Dorravel.Workspace.Abstractions.Providers.FileSystem;
using Microsoft.AspNetCore.Http;

namespace Dorravel.Workspace.Abstractions.Core;

public class APIResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public string? AdditionalErrorInformation { get; set; }
    public string? AdditionalSuccessInformation { get; set; }
    public object? Data { get; set; }
}

public class ErrorCode
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? AdditionalErrorInformation { get; set; }
    public string? Type { get; set; }

    public APIResult GetAPIResult(string? additional = "") => new()
    {
        Success = false,
        ErrorCode = Code,
        Message = Message,
        AdditionalErrorInformation = additional ?? AdditionalErrorInformation,
    };
}

public class SuccessCode
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public string? AdditionalSuccessInformation { get; set; }
    public string? Type { get; set; }

    /// <summary>A success carrying data; a message given replaces the code's own.</summary>
    public APIResult GetAPIResult(object? data = null, string? message = null, string? additional = "") => new()
    {
        Success = true,
        Message = message ?? Message,
        AdditionalSuccessInformation = additional ?? AdditionalSuccessInformation,
        Data = data,
    };
}

public class ErrorCodes
{
    public static ErrorCodes Get() => new();
    internal static ErrorCode Code(string code) => new() { Code = code, Message = "HWS_" + code, Type = "Workspace" };
}

public class SuccessCodes
{
    public static SuccessCodes Get() => new();
    internal static SuccessCode Code(string code) => new() { Code = code, Message = "HWS_" + code, Type = "Workspace" };
}

public class CoreErrorCodes
{
    public readonly ErrorCode HWS_NOT_INITIALIZED = ErrorCodes.Code("HWS_NOT_INITIALIZED");
}

public class GenericErrorCodes
{
    public readonly ErrorCode GENERIC = ErrorCodes.Code("GENERIC");
    public readonly ErrorCode ACTION_NOT_FOUND = ErrorCodes.Code("ACTION_NOT_FOUND");
}

public class CoreSuccessCodes
{
    public readonly SuccessCode VERSION_UPDATED = SuccessCodes.Code("VERSION_UPDATED");
    public readonly SuccessCode IS_INITIALIZED = SuccessCodes.Code("IS_INITIALIZED");
}

public class DorravelWorkspaceSuccessCodes
{
    public readonly SuccessCode PRE_INSTALLED = SuccessCodes.Code("PRE_INSTALLED");
    public readonly SuccessCode SCHEMA_INSTALLED = SuccessCodes.Code("SCHEMA_INSTALLED");
    public readonly SuccessCode DATA_PHASE_COMPLETED = SuccessCodes.Code("DATA_PHASE_COMPLETED");
    public readonly SuccessCode COMPONENT_INSTALLED = SuccessCodes.Code("COMPONENT_INSTALLED");
    public readonly SuccessCode COMPONENT_LOADED = SuccessCodes.Code("COMPONENT_LOADED");
    public readonly SuccessCode PRE_UN_INSTALLED = SuccessCodes.Code("PRE_UN_INSTALLED");
    public readonly SuccessCode DATA_UN_INSTALLED = SuccessCodes.Code("DATA_UN_INSTALLED");
    public readonly SuccessCode SCHEMA_UN_INSTALLED = SuccessCodes.Code("SCHEMA_UN_INSTALLED");
    public readonly SuccessCode COMPONENT_UNINSTALLED = SuccessCodes.Code("COMPONENT_UNINSTALLED");
}

public static class CoreCodesExtension
{
    public static CoreErrorCodes Core(this ErrorCodes codes) => new();
    public static GenericErrorCodes Generic(this ErrorCodes codes) => new();
    public static CoreSuccessCodes Core(this SuccessCodes codes) => new();
    public static DorravelWorkspaceSuccessCodes DorravelWorkspace(this SuccessCodes codes) => new();
}

/// <summary>The action names of the host and its providers.</summary>
public class Actions
{
    public static Actions Get() => new();
    public CoreActions Core() => new();
    public ProviderActions Provider() => new();
}

/// <summary>A failure the host raises; it carries its result.</summary>
public class DorravelWorkspaceException : Exception
{
    private readonly APIResult _result;

    public DorravelWorkspaceException(APIResult result) : base(result.Message) => _result = result;

    public APIResult GetAPIResult() => _result;
}

public class DorravelWorkspaceComponentActionRequest
{
    public string Action { get; set; } = "";
    public object? Data { get; set; }
}

public class DorravelWorkspaceComponentFormActionRequest
{
    public string Action { get; set; } = "";
    public object? Data { get; set; }
    public IFormFile? FormFile { get; set; }
}

public interface IComponentActions
{
    /// <summary>Runs a host or component action; the user, when given, replaces the request's.</summary>
    Task<APIResult> RunAction(DorravelWorkspaceComponentActionRequest request, Dictionary<string, object>? user = null);
    Task<APIResult> RunFormAction(DorravelWorkspaceComponentFormActionRequest request);
}

public enum DorravelWorkspaceProviderType
{
    Storage,
}

/// <summary>What the host tells a component about the workspace it runs in.</summary>
public class WorkspaceEnvironment
{
    public Guid OrganizationId { get; set; }
}

public interface IComponentContext
{
    IComponentActions Actions { get; }
    IRealtimePublisher Realtime { get; }
    IInstallationStorage Storage { get; }
    IHttpGateway Http { get; }
    WorkspaceEnvironment Environment { get; }
    bool IsProviderAvailable(DorravelWorkspaceProviderType provider);
}

public enum HWSInstallationPhase
{
    PRE_INSTALLATION,
    INSTALLATION,
    POST_INSTALLATION,
}

public enum HWSUnInstallationPhase
{
    PRE_UN_INSTALLATION,
    UN_INSTALLATION,
    POST_UN_INSTALLATION,
}

/// <summary>The claim names of the workspace's tokens.</summary>
public static class JWTClaimTypes
{
    public const string UserId = ClaimTypes.NameIdentifier;
    public const string IsRoot = "IsRoot";
}

/// <summary>What every component the host loads is: installed, loaded, updated and removed by the host.</summary>
public abstract class DorravelWorkspaceAppBase
{
    public APIResult? Status { get; protected set; }

    public abstract string GetCode();

    public abstract void Load();

    public abstract Task<APIResult> Install(HWSInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null);

    public abstract Task<APIResult> UnInstall(HWSUnInstallationPhase phase, IComponentContext componentContext);

    public abstract Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null);
}
