/*
 * Request shape carrying one Mode string, null when omitted.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class RunJobModel
{
    public string? Mode { get; set; }
}
