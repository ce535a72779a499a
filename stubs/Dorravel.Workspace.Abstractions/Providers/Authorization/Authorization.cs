// Stand-in for the workspace host's library: the authorization provider's action and model.
namespace Dorravel.Workspace.Abstractions.Providers.Authorization;

public class AuthorizationActions
{
    public string IsActionAllowed => "HWS_PROVIDER_AUTHORIZATION_IS_ACTION_ALLOWED";
}

public static class AuthorizationActionsExtension
{
    public static AuthorizationActions Authorization(this ProviderActions actions) => new();
}

public class IsActionAllowedModel
{
    public string ComponentCode { get; set; } = "";
    public string ActionName { get; set; } = "";
}
