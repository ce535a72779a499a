/*
 * Handles video studio templates: reading a collection's column definitions from installation
 * JSON, adding columns while treating duplicate-column failures as success, listing active
 * templates, creating a project from a template and saving a project as a template. Saving copies
 * the project's non-voice assets into rows with no project and builds a JSON snapshot whose asset
 * references point at those copies. It then inserts the template row or updates the existing one.
 * On update, the assets named by the old snapshot are removed afterwards, and a stored file is
 * deleted only when no asset row still uses its key.
 */
using System.Text.Json;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    /// <summary>
    /// Reads the collection's JSON file and returns the Attributes entries. Any exception, such as
    /// a missing file or bad JSON, is logged and yields an empty list, so callers check no columns
    /// instead of failing.
    /// </summary>
    private List<AttributeInfo> DefinitionAttributes(string collection)
    {
        try
        {
            var definition = VideoStudioJson.ToElement(_componentContext.Storage
                .ReadFileFromInstallation($"{collection}.json"));
            if (definition.ValueKind == JsonValueKind.String)
                definition = JsonDocument.Parse(definition.GetString() ?? "{}").RootElement.Clone();
            if (definition.ValueKind != JsonValueKind.Object
                || !definition.TryGetProperty("Attributes", out var attributes)
                || attributes.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[VideoStudio] {Collection}.json has no Attributes list; no columns checked", collection);
                return [];
            }
            // Entries that deserialize to null or have a blank Name are dropped without a warning.
            return attributes.EnumerateArray()
                .Select(a => JsonSerializer.Deserialize<AttributeInfo>(a, AttributeJson)).Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Name)).Select(a => a!).ToList();
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[VideoStudio] Reading {Collection}.json failed; no columns checked: {Message}", collection, exception.Message);
            return [];
        }
    }

    /// <summary>
    /// A failure recognized as a duplicate, by the ATTRIBUTE_ALREADY_EXISTS code or by
    /// AlreadyExists, becomes Done(), so repeated calls for the same column succeed; any other
    /// failure is returned unchanged.
    /// </summary>
    private async Task<APIResult> AddColumnIfMissing(string collection, AttributeInfo attribute)
    {
        var result = await _componentContext.Actions.RunAction(new()
        {
            Action = Actions.Get().Provider().Database().AddAttribute,
            Data = new AddAttributeModel { Collection = collection, AttributeInfo = attribute },
        });
        if (!result.Success && (result.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code
            || AlreadyExists(result)))
        {
            return Done();
        }
        return result;
    }

    /// <summary>
    /// Null error information counts as empty. The message text is matched case-insensitively, the
    /// two codes as exact ordinal substrings, and COLLECTION_ALREADY_EXISTS also counts as a
    /// duplicate.
    /// </summary>
    private static bool AlreadyExists(APIResult result) => (result.AdditionalErrorInformation ?? "").Contains("already exists", StringComparison.OrdinalIgnoreCase)
        || (result.AdditionalErrorInformation ?? "").Contains("42P07", StringComparison.Ordinal)
        || (result.AdditionalErrorInformation ?? "").Contains("42701", StringComparison.Ordinal)
        || result.ErrorCode == ErrorCodes.Get().Database().COLLECTION_ALREADY_EXISTS.Code;

    public Task<APIResult> ListTemplates(object obj) => Run("ListTemplates", async () =>
    {
        await RequireUser();
        var templates = new List<Dictionary<string, object?>>();
        var rows = await Query("HWS_APP_VIDEO_STUDIO_TEMPLATES");
        // A row without IsActive defaults to active; rows are ordered by Name ignoring case.
        foreach (var row in rows.Where(row => VideoStudioJson.ToBool(VideoStudioJson.Get(row, "IsActive"), true))
            .OrderBy(row => Text(row, "Name"), StringComparer.OrdinalIgnoreCase))
        {
            var snapshot = VideoStudioJson.ToElement(VideoStudioJson.Get(row, "Snapshot"));
            // A snapshot that is not a JSON object gives zero scenes, so SceneCount and Duration
            // are both 0.
            var scenes = snapshot.ValueKind == JsonValueKind.Object ? VideoStudioJson.Array(snapshot, "Scenes") : new();
            // Duration is the largest scene End, with non-numeric Ends counted as 0; for example,
            // scenes ending at 4.5 and 9 give 9.
            templates.Add(new()
            {
                ["Id"] = RowId(row),
                ["Name"] = Text(row, "Name"),
                ["Description"] = Text(row, "Description"),
                ["Format"] = Text(row, "Format"),
                ["SceneCount"] = scenes.Count,
                ["Duration"] = scenes.Count == 0 ? 0 : scenes.Max(scene => TryProp(scene, "End", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0),
                ["ThumbnailUrl"] = await AssetUrl(GuidOf(row, "ThumbnailAsset")),
            });
        }
        return SuccessCodes.Get().VideoStudioApp().TEMPLATES_LOADED.GetAPIResult(templates);
    });

    public Task<APIResult> CreateProjectFromTemplate(object obj) => Run("CreateProjectFromTemplate", async () =>
    {
        var input = VideoStudioJson.Read<CreateProjectFromTemplateModel>(obj) ?? new();
        await RequireManager();
        var userId = await RequireUser();
        // The parsed value is discarded; the call only rejects a malformed TemplateId before
        // CreateProject runs, and the raw string is what gets passed on.
        ParseId(input.TemplateId, "TemplateId");
        var id = await CreateProject(new()
        {
            Name = input.Name, BrandKitId = input.BrandKitId, Format = input.Format, TemplateId = input.TemplateId,
        }, userId);
        // A new project is always reported as version 1.
        return SuccessCodes.Get().VideoStudioApp().PROJECT_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id, ["Version"] = 1 });
    });

    // Save a project's current saved state as a template. With TemplateId it updates that template
    // (name optional); otherwise it creates one (name defaults to the project's). Every asset is
    // re-homed as a template-owned copy, and the snapshot includes the project's background and music.
    public Task<APIResult> SaveAsTemplate(object obj) => Run("SaveAsTemplate", async () =>
    {
        var input = VideoStudioJson.Read<SaveAsTemplateModel>(obj) ?? new();
        var project = await RequireProject(input.ProjectId, false);
        await RequireManager();
        Dictionary<string, object?>? existing = null;
        if (!string.IsNullOrWhiteSpace(input.TemplateId))
        {
            // An unknown TemplateId fails with NOT_FOUND before any asset is copied.
            existing = await FindRow("HWS_APP_VIDEO_STUDIO_TEMPLATES", ParseId(input.TemplateId, "TemplateId"))
                ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "TemplateId");
        }
        // When no usable name is given, an update keeps the template's current name and a new
        // template takes the project's name.
        var name = Blank(input.Name) ?? (existing is null ? project.Name : Text(existing, "Name"));

        // 1. Copy every project asset except voice files to a template-owned row.
        var assetMap = new Dictionary<Guid, Guid>();
        foreach (var asset in (await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [InProject(project)])).Where(asset => Text(asset, "Source") != "VOICE"))
        {
            // Standard columns are stripped so the insert assigns fresh ones. A null Project is
            // what marks the copy as template-owned, and DeleteTemplateAssets relies on it.
            var copy = asset.Where(pair => !StandardColumns.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
            copy["Project"] = null;
            // The old-to-new id map is what RemapAssetIds uses to rewrite Music and clip Props.
            assetMap[RowId(asset)] = await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", copy, project.UserId);
        }

        // 2. Lay the snapshot out from the project's SAVED timeline, re-homing asset links along the way.
        var timeline = await LoadTimeline(project.Id);
        // Scene ids are kept in timeline order so each line can store a scene index instead of a
        // row id. A line with no scene, or one outside this list, gets -1.
        var sceneIds = timeline.Scenes.Select(RowId).ToList();
        // Background, In and Out are copied as stored; only Music and clip Props have asset ids
        // remapped.
        var snapshot = new Dictionary<string, object?>
        {
            ["Background"] = VideoStudioJson.Get(project.Row, "Background"),
            ["Music"] = RemapAssetIds(VideoStudioJson.Get(project.Row, "Music"), assetMap),
            ["Voice"] = Text(project.Row, "Voice"),
            ["Fps"] = Int(project.Row, "Fps", VideoFormats.DefaultFps),
            ["Assets"] = assetMap.Values.Select(id => id.ToString()).ToList(),
            ["Scenes"] = timeline.Scenes.Select(scene => new Dictionary<string, object?>
            {
                ["Name"] = Text(scene, "Name"),
                ["Start"] = Num(scene, "Start"),
                ["End"] = Num(scene, "End"),
                ["Clips"] = timeline.ClipsOf(RowId(scene)).Select(clip => new Dictionary<string, object?>
                {
                    ["Type"] = Text(clip, "Type"),
                    ["Name"] = Text(clip, "Name"),
                    ["Track"] = Int(clip, "Track"),
                    ["Start"] = Num(clip, "Start"),
                    ["End"] = Num(clip, "End"),
                    ["Props"] = RemapAssetIds(VideoStudioJson.Get(clip, "Props"), assetMap),
                    ["In"] = VideoStudioJson.Get(clip, "In"),
                    ["Out"] = VideoStudioJson.Get(clip, "Out"),
                }).ToList(),
            }).ToList(),
            ["Lines"] = timeline.Lines.Select(line => new Dictionary<string, object?>
            {
                ["Text"] = Text(line, "Text"),
                ["Voice"] = Text(line, "Voice"),
                ["Start"] = Num(line, "Start"),
                ["SceneIndex"] = GuidOf(line, "Scene") is { } lineScene ? sceneIds.IndexOf(lineScene) : -1,
            }).ToList(),
        };

        // A null Description keeps the template's current text (or the project's for a new
        // template), while a supplied one is trimmed, so an empty string clears it. IsActive is
        // set true, which reactivates an inactive template.
        var row = new Dictionary<string, object?>
        {
            ["Name"] = name,
            ["Description"] = input.Description is null ? (existing is null ? Text(project.Row, "Description") : Text(existing, "Description")) : input.Description.Trim(),
            ["Format"] = Text(project.Row, "Format"),
            ["Snapshot"] = VideoStudioJson.Serialize(snapshot),
            ["IsActive"] = true,
        };
        Guid templateId;
        if (existing is not null)
        {
            templateId = RowId(existing);
            // The old asset list is read before Update replaces the snapshot; afterwards it could
            // not be recovered.
            var oldAssets = VideoStudioJson.Array(VideoStudioJson.ToElement(VideoStudioJson.Get(existing, "Snapshot")), "Assets")
                .Select(item => item.GetString()).OfType<string>().ToList();
            await Update("HWS_APP_VIDEO_STUDIO_TEMPLATES", templateId, row);
            // Old copies are removed only after the row holds the new snapshot, so the template
            // does not point at assets deleted before its update.
            await DeleteTemplateAssets(oldAssets);
        }
        else
        {
            templateId = await Insert("HWS_APP_VIDEO_STUDIO_TEMPLATES", row, project.UserId);
        }
        return SuccessCodes.Get().VideoStudioApp().TEMPLATE_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = templateId });
    });

    /// <summary>
    /// Skips values that are not GUIDs, ids with no row, and rows that still have a Project, so
    /// assets belonging to a project are never removed here.
    /// </summary>
    private async Task DeleteTemplateAssets(IEnumerable<string> ids)
    {
        foreach (var value in ids)
        {
            if (!Guid.TryParse(value, out var id)) continue;
            if (await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", id) is not { } asset) continue;
            if (GuidOf(asset, "Project") is not null) continue;
            await DeleteRows("HWS_APP_VIDEO_STUDIO_ASSETS", [id]);
            // The row is deleted first, so the count sees only other rows sharing the ObjectKey.
            // If two copies share key K, deleting one leaves a count of 1 and K is kept; the file
            // goes only when the asset owns it and the count is 0.
            if (OwnsFile(asset) && Text(asset, "ObjectKey") is { } key
                && (await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("ObjectKey", key)])).Count == 0)
            {
                await DeleteStoredObject(key);
            }
        }
    }
}
