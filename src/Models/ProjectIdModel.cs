/*
 * Request shape holding one project id, null when omitted.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class ProjectIdModel
{
    public string? ProjectId { get; set; }
}
