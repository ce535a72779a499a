// Stand-in for the workspace host's library: the files a component ships in its installation.
namespace Dorravel.Workspace.Abstractions.FileStorage;

public interface IInstallationStorage
{
    /// <summary>The text of a file of the component's installation folder.</summary>
    string ReadFileFromInstallation(string fileName);
}
