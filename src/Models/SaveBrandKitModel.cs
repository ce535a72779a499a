/*
 * Brand kit save request. The style sections are JsonElement values, so their JSON arrives
 * unparsed rather than as typed members, and a null means the section was absent from the request.
 */
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio.Models;

public class SaveBrandKitModel
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? LogoAssetId { get; set; }
    public JsonElement? Colors { get; set; }
    public JsonElement? Fonts { get; set; }
    public JsonElement? Palette { get; set; }
    public JsonElement? Typography { get; set; }
    public JsonElement? Foundations { get; set; }
    public string? DefaultVoice { get; set; }
    public string? GlossaryId { get; set; }
    public bool? IsActive { get; set; }
}
