/*
 * Plain property bags with no behavior. Full shapes such as VideoProject and VoiceLineColumn sit
 * beside narrow ones, such as VideoStudioScene, ProjectRecord and ProjectColumn, that carry only a
 * few of the same member names, so a row can be read through whichever view a caller needs.
 * Nullable members can show that a value is absent. The int, decimal and bool members start at 0
 * or false and cannot, so a missing value looks the same as zero. JsonElement members keep their
 * JSON as it came, leaving its shape to whoever reads it.
 */
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio.Models;

/// <summary>
/// Stored record shapes; their member names are the collections' column names.
/// </summary>
public class VideoProject
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public Guid? BrandKit { get; set; }
    public string? Format { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
    public decimal Duration { get; set; }
    public JsonElement? Background { get; set; }
    public JsonElement? Music { get; set; }
    public string? Voice { get; set; }
    public int Version { get; set; }
    public bool IsActive { get; set; }
    public Guid? Template { get; set; }
}

public class VideoStudioTemplate
{
    public JsonElement? Snapshot { get; set; }
    public string? Format { get; set; }
}

public class BrandKit
{
    public string? DefaultVoice { get; set; }
}

public class VideoStudioScene
{
    /// <summary>
    /// Project is a non-nullable Guid here, so a scene, clip or voice line always holds some
    /// project id, and that id is Guid.Empty when it was never set.
    /// </summary>
    public Guid Project { get; set; }
    public int Order { get; set; }
    public decimal Start { get; set; }
}

public class VideoStudioClip
{
    public Guid Project { get; set; }
}

public class VideoStudioVoiceLine
{
    public Guid Project { get; set; }
    public int Order { get; set; }
    public decimal Start { get; set; }
}

public class VoiceLineColumn
{
    public Guid? AudioAsset { get; set; }
    public string? AudioHash { get; set; }
    public bool AudioFromAsset { get; set; }
    public decimal Duration { get; set; }
    public string? Error { get; set; }
    public int Order { get; set; }
    public Guid Project { get; set; }
    public Guid? Scene { get; set; }
    public decimal Start { get; set; }
    public string? Status { get; set; }
    public string? Text { get; set; }
    public string? TextHash { get; set; }
    public string? Voice { get; set; }
}

public class MediaAssetColumn
{
    public decimal? DurationSeconds { get; set; }
    public string? Kind { get; set; }
}

public class ProjectRecord
{
    public int Version { get; set; }
}

public class TimelineView
{
    /// <summary>
    /// Each line is a loose dictionary from member name to value rather than a VoiceLineColumn, so
    /// the compiler checks neither its keys nor the types of its values.
    /// </summary>
    public List<Dictionary<string, object?>>? Lines { get; set; }
}

public class ProjectColumn
{
    public string? Voice { get; set; }
    public Guid? BrandKit { get; set; }
}

public class BrandKitColumn
{
    public string? DefaultVoice { get; set; }
}
