/*
 * Request shape holding a single motion element id.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class MotionElementIdModel
{
    public string? Id { get; set; }
}
