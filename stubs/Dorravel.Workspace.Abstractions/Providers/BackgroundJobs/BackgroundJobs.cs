// Stand-in for the workspace host's library: the background jobs provider's registration model.
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.Abstractions.Providers.BackgroundJobs;

public class RunReccuringBackgoundJobModel
{
    public string JobName { get; set; } = "";
    /// <summary>Five fields, minute first, in UTC.</summary>
    public string Cron { get; set; } = "";
    public DorravelWorkspaceComponentActionRequest ActionRequest { get; set; } = new();
}
