/*
 * Voice line requests: a batch of lines for one project with a version and an optional Generate
 * flag, and single-line generation with Force. They also cover a language filter for listing
 * voices and an asset add that carries both project and brand kit ids.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class SaveVoiceLinesModel
{
    public string? ProjectId { get; set; }
    public int? Version { get; set; }
    public List<VoiceLineInput>? Lines { get; set; }
    public bool? Generate { get; set; }
}

public class VoiceLineInput
{
    public string? Id { get; set; }
    public string? SceneId { get; set; }
    public string? Text { get; set; }
    public string? Voice { get; set; }
    public double? Start { get; set; }
    public string? AudioAssetId { get; set; }
}

public class GenerateVoiceLineModel
{
    public string? ProjectId { get; set; }
    public string? LineId { get; set; }
    public bool? Force { get; set; }
}

public class ListVoicesModel
{
    public string? Language { get; set; }
}

public class AddAssetModel
{
    public string? ProjectId { get; set; }
    public string? BrandKitId { get; set; }
    public string? MediaId { get; set; }
    public string? FileName { get; set; }
}
