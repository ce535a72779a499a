/*
 * Creates a project row from a request, filling gaps from an optional template and brand kit, then
 * applies the template and writes an audit entry. It also loads a project's scenes, clips and
 * voice lines. Format, background, music and voice each take the request value first and fall back
 * to the template or brand kit. The row is inserted before the template is applied, because
 * application works on the saved project. If that step throws, the project's data is deleted and
 * the exception rethrown.
 */
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    public async Task<Guid> CreateProject(SaveProjectModel input, Guid userId)
    {
        var errorCodes = ErrorCodes.Get().VideoStudioApp();
        var name = input.Name?.Trim() ?? "";
        // Name is trimmed first, so a whitespace-only name is rejected as missing.
        if (name.Length == 0) throw Fail(errorCodes.REQUIRED_FIELD_MISSING, "Name");
        Dictionary<string, object>? template = string.IsNullOrWhiteSpace(input.TemplateId)
            ? null
            : await FindRow("HWS_APP_VIDEO_STUDIO_TEMPLATES", ParseId(input.TemplateId, "TemplateId")) ?? throw Fail(errorCodes.NOT_FOUND, "TemplateId");
        // Without a template, snapshot is default(JsonElement), whose ValueKind is Undefined, so
        // the Background and Music lookups below skip it.
        var snapshot = template == null ? default : VideoStudioJson.ToElement(VideoStudioJson.Get(template, nameof(VideoStudioTemplate.Snapshot)));
        // Width and Height below are read from VideoFormats.Canvas, using this normalized value as
        // the key.
        var format = NormalizeFormat(input.Format ?? (template == null ? null : Text(template, nameof(VideoStudioTemplate.Format))));
        var brandKit = string.IsNullOrWhiteSpace(input.BrandKitId) ? (Guid?)null : await RequireBrandKitId(input.BrandKitId);
        var brand = brandKit == null ? null : await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", brandKit.Value);
        // The request value wins. Otherwise the snapshot's Background is used only if it is a JSON
        // object; for example, a string Background falls through to the gradient preset.
        var background = input.Background == null
                ? snapshot.ValueKind == JsonValueKind.Object && snapshot.TryGetProperty("Background", out var snapshotBackground) && snapshotBackground.ValueKind == JsonValueKind.Object ? snapshotBackground.GetRawText() : VideoStudioJson.Serialize(new { preset = "gradient" })
                : JsonOrNull(input.Background.Value, "Background");
        // Same precedence as Background, but with no default: music stays null when neither the
        // request nor the template supplies an object.
        var musicJson = input.Music == null
                ? snapshot.ValueKind == JsonValueKind.Object && snapshot.TryGetProperty("Music", out var music) && music.ValueKind == JsonValueKind.Object ? music.GetRawText() : null
                : JsonOrNull(input.Music.Value, "Music");
        // Duration, Version and IsActive start fixed at 0, 1 and true whatever the request holds.
        // Voice takes the request value, else the brand kit's DefaultVoice, else null.
        var project = new Dictionary<string, object>
        {
            ["Organization"] = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions),
            [nameof(VideoProject.Name)] = name,
            [nameof(VideoProject.Description)] = Blank(input.Description),
            [nameof(VideoProject.BrandKit)] = brandKit,
            [nameof(VideoProject.Format)] = format,
            [nameof(VideoProject.Width)] = VideoFormats.Canvas[format].Item1,
            [nameof(VideoProject.Height)] = VideoFormats.Canvas[format].Item2,
            [nameof(VideoProject.Fps)] = NormalizeFps(input.Fps),
            [nameof(VideoProject.Duration)] = 0m,
            [nameof(VideoProject.Background)] = background,
            [nameof(VideoProject.Music)] = musicJson,
            [nameof(VideoProject.Voice)] = Blank(input.Voice) ?? (brand == null ? null : Text(brand, nameof(BrandKit.DefaultVoice))),
            [nameof(VideoProject.Version)] = 1,
            [nameof(VideoProject.IsActive)] = true,
            [nameof(VideoProject.Template)] = template == null ? null : RowId(template)
        };
        var id = await Insert("HWS_APP_VIDEO_STUDIO_PROJECTS", project, userId);
        if (template != null)
        {
            // ExceptionDispatchInfo keeps the original stack trace when rethrowing after cleanup.
            try { await ApplyTemplate(await SystemProject(id), snapshot, userId); }
            catch (Exception exception) { await DeleteProjectData(id); ExceptionDispatchInfo.Capture(exception).Throw(); }
        }
        // Audited only after the template step succeeded, so a failed create leaves no audit
        // entry.
        await Audit(id, "PROJECT", id, "CREATE", null, new { Name = name, Format = format, Template = template == null ? (Guid?)null : RowId(template) }, userId);
        return id;
    }

    private async Task<Timeline> LoadTimeline(Guid projectId)
    {
        // Scenes and voice lines are sorted by Order, then Start; clips come back in query order.
        return new Timeline
        {
            Scenes = (await Query("HWS_APP_VIDEO_STUDIO_SCENES", new List<DatabaseQuerySearchItem> { Eq(nameof(VideoStudioScene.Project), projectId) }))
                .OrderBy(scene => Int(scene, nameof(VideoStudioScene.Order))).ThenBy(scene => Num(scene, nameof(VideoStudioScene.Start))).ToList(),
            Clips = await Query("HWS_APP_VIDEO_STUDIO_CLIPS", new List<DatabaseQuerySearchItem> { Eq(nameof(VideoStudioClip.Project), projectId) }),
            Lines = (await Query("HWS_APP_VIDEO_STUDIO_VOICE_LINES", new List<DatabaseQuerySearchItem> { Eq(nameof(VideoStudioVoiceLine.Project), projectId) }))
                .OrderBy(line => Int(line, nameof(VideoStudioVoiceLine.Order))).ThenBy(line => Num(line, nameof(VideoStudioVoiceLine.Start))).ToList()
        };
    }
}
