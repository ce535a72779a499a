/*
 * Timeline save request: a project, a version number and nested scenes, each holding clips. Clip
 * Props, In and Out stay raw JsonElement values. The snapshot request pairs a project with a Kind
 * string and a time.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class SaveTimelineModel
{
    public string? ProjectId { get; set; }
    public int? Version { get; set; }
    public List<SceneInput>? Scenes { get; set; }
}

public class SceneInput
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public double? Start { get; set; }
    public double? End { get; set; }
    /// <summary>
    /// Start, End and Duration are each optional on their own, and nothing here ties them together.
    /// </summary>
    public double? Duration { get; set; }
    public List<ClipInput>? Clips { get; set; }
}

public class ClipInput
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public int? Track { get; set; }
    public double? Start { get; set; }
    public double? End { get; set; }
    public System.Text.Json.JsonElement? Props { get; set; }
    public System.Text.Json.JsonElement? In { get; set; }
    public System.Text.Json.JsonElement? Out { get; set; }
}

public class GetTimelineSnapshotModel
{
    public string? ProjectId { get; set; }
    public string? Kind { get; set; }
    public double? At { get; set; }
}
