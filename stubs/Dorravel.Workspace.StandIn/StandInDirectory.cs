// Stand-in for the workspace host's users, sign-in and policies: a small directory file.
using System.Security.Claims;
using System.Text.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Authentication;

namespace Dorravel.Workspace.StandIn;

public class StandInDirectory
{
    public sealed class User
    {
        public Guid Id { get; set; }
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public Guid Organization { get; set; }
        public bool IsRoot { get; set; }
        public List<string> Policies { get; set; } = new();
    }

    private sealed class DirectoryFile
    {
        public Guid WorkspaceOrganization { get; set; }
        public List<User> Users { get; set; } = new();
    }

    private readonly DirectoryFile _file;

    public StandInDirectory(string path) => _file = JsonSerializer.Deserialize<DirectoryFile>(File.ReadAllText(path))!;

    public Guid WorkspaceOrganization => _file.WorkspaceOrganization;

    public IReadOnlyList<User> Users => _file.Users;

    /// <summary>The signed-in principal of a known user name; null for an unknown one.</summary>
    public ClaimsPrincipal? SignIn(string? username)
    {
        var user = _file.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        if (user == null) return null;
        return new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(JWTClaimTypes.UserId, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(JWTClaimTypes.IsRoot, user.IsRoot.ToString()),
        }, "StandIn"));
    }

    /// <summary>The directory user a principal's user id claim names.</summary>
    public User? UserOf(ClaimsPrincipal? principal) =>
        Guid.TryParse(principal?.FindFirst(JWTClaimTypes.UserId)?.Value, out var id) ? _file.Users.FirstOrDefault(u => u.Id == id) : null;

    public User? FindByEmail(string email) => _file.Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public List<Dictionary<string, object?>> ByIds(GetUsersByIdsModel model) => _file.Users.Where(user => model.Ids.Contains(user.Id)).Select(Row).ToList();

    /// <summary>One page of every user, with the total count.</summary>
    public Dictionary<string, object?> Page(ListUsersModel model) => new()
    {
        ["Users"] = _file.Users.Skip(model.Skip).Take(model.Take).Select(Row).ToList(),
        ["Total"] = _file.Users.Count,
    };

    private static Dictionary<string, object?> Row(User user) => new()
    {
        ["Id"] = user.Id, ["Username"] = user.Username, ["DisplayName"] = user.DisplayName, ["Email"] = user.Email,
    };
}
