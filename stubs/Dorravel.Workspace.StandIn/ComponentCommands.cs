// Stand-in for the workspace host: how it finds a component's command for a request or an
// action name ("ListProjects", or the component code followed by RUN_VOICE_JOB).
using System.Reflection;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.StandIn;

public static class ComponentCommands
{
    public static Func<object?, Task<APIResult>>? Find(DorravelWorkspaceAppBase component, string name)
    {
        var prefix = component.GetCode() + "_";
        if (name.StartsWith(prefix, StringComparison.Ordinal))
            name = string.Concat(name[prefix.Length..].Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word[..1].ToUpperInvariant() + word[1..].ToLowerInvariant()));
        var method = component.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, new[] { typeof(object) });
        if (method == null || method.ReturnType != typeof(Task<APIResult>)) return null;
        return payload => (Task<APIResult>)method.Invoke(component, new[] { payload })!;
    }
}
