// Stand-in for the workspace host's library: the core action names.
namespace Dorravel.Workspace.Abstractions.Core.Builders;

public class CoreActions
{
    public string IsInitialized => "HWS_CORE_IS_INITIALIZED";
}
