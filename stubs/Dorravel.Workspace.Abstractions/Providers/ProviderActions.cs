// Stand-in for the workspace host's library: the root of the provider action names; each provider's
// group is an extension in that provider's namespace.
namespace Dorravel.Workspace.Abstractions.Providers;

public class ProviderActions
{
}
