// Stand-in for the workspace host's library: the authentication provider's actions and models.
using System.Security.Claims;

namespace Dorravel.Workspace.Abstractions.Providers.Authentication;

public class AuthenticationActions
{
    public string GetUserId => "HWS_PROVIDER_AUTHENTICATION_GET_USER_ID";
    public string FindUserIdByEmail => "HWS_PROVIDER_AUTHENTICATION_FIND_USER_ID_BY_EMAIL";
    public string GetUsersByIds => "HWS_PROVIDER_AUTHENTICATION_GET_USERS_BY_IDS";
    public string ListUsers => "HWS_PROVIDER_AUTHENTICATION_LIST_USERS";
}

public static class AuthenticationActionsExtension
{
    public static AuthenticationActions Authentication(this ProviderActions actions) => new();
}

public class GetUserIdModel
{
    public ClaimsPrincipal User { get; set; } = new();
}

public class FindUserIdByEmailModel
{
    public string Email { get; set; } = "";
}

public class GetUsersByIdsModel
{
    public List<Guid> Ids { get; set; } = new();
}

public class ListUsersModel
{
    public int Skip { get; set; }
    public int Take { get; set; }
}
