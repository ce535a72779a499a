// Stand-in for the workspace host's library: the realtime channel to signed-in clients.
namespace Dorravel.Workspace.Abstractions.Platform;

public interface IRealtimePublisher
{
    Task PublishAsync(string topic, object payload);
    Task PublishToOrganizationAsync(Guid organizationId, string topic, object payload);
}
