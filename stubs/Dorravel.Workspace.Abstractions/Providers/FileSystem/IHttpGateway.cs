// Stand-in for the workspace host's library: outbound HTTP through the host.
namespace Dorravel.Workspace.Abstractions.Providers.FileSystem;

public class HttpFileResult
{
    public bool IsSuccessStatusCode { get; set; }
    public byte[] ContentBytes { get; set; } = Array.Empty<byte>();
}

public interface IHttpGateway
{
    Task<HttpFileResult> GetAsync(string url);
}
