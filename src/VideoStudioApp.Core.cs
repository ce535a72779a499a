/*
 * Handles the project-level actions behind the studio's list, editor and project menu: listing,
 * loading one project, duplicating and soft-deleting. Each public action runs its body through Run
 * under its own name and returns an APIResult built from a success code. Listing and loading read
 * project rows plus the brand kit, render and user rows they reference. Duplicating first inserts
 * a new project row, then copies content in a fixed order so asset ids can be remapped. Deleting
 * sets DeletedOn rather than removing rows, and ListProjects skips rows where that field is set.
 */
namespace Dorravel.Workspace.App.VideoStudio;

using System;
using Newtonsoft.Json;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Models;
using Dorravel.Workspace.Abstractions.Providers;
using Dorravel.Workspace.Abstractions.Providers.Database;

using System.Threading.Tasks;

using System.Collections.Generic;

using System.Linq;

/// <summary>Project actions: listing, loading, duplicating and deleting.</summary>
public partial class VideoStudioApp
{
    public Task<APIResult> ListProjects(object? obj)
    {
        return Run(nameof(ListProjects), async () =>
        {
            // The caller must be signed in before anything is read; the user id is only used to
            // narrow a member's visible projects.
            var userId = await RequireUser();
            // This one flag both drops the per-project grant filter and is echoed back as
            // CanManage, so the client's manage controls follow the same role check.
            var manager = await IsProjectManager();

            // A member role sees only the projects it has a grant on.
            var visible = manager ? null : await MemberProjectIds(userId);

            // Only the organization is filtered in the query. Soft-deleted rows and grant
            // visibility are filtered in memory below.
            var organizationId = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
            var rows = await Query("HWS_APP_VIDEO_STUDIO_PROJECTS",
                new List<DatabaseQuerySearchItem> { Eq("Organization", organizationId) });
            // Sorting uses UpdatedOn, falling back to CreatedOn. With the default nullable
            // comparer a null counts lower than any date, so in descending order rows with neither
            // date come last.
            var list = rows
                .Where(row => Date(row, "DeletedOn") == null && (visible == null || visible.Contains(RowId(row))))
                .OrderByDescending(row => Date(row, "UpdatedOn") ?? Date(row, "CreatedOn"))
                .ToList();

            // Every card shows its latest render, so those render rows are loaded up front.
            var renders = new Dictionary<Guid, Dictionary<string, object?>>();
            // Renders are fetched one at a time, once per project that names a LastRender. A
            // referenced render row that no longer exists is left out of the map, and its card
            // then shows no render.
            foreach (var renderId in list.Select(row => GuidOf(row, "LastRender")).Where(id => id.HasValue).Select(id => id!.Value))
            {
                var render = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", renderId);
                if (render != null) renders[renderId] = render;
            }

            var projects = new List<object?>();
            foreach (var row in list)
            {
                // A project with no LastRender id, or whose render row was not found, gets a null
                // LastRender on its card.
                var render = GuidOf(row, "LastRender") is Guid renderId ? renders.GetValueOrDefault(renderId) : null;
                projects.Add(new Dictionary<string, object?>
                {
                    ["Id"] = RowId(row),
                    ["Name"] = Text(row, "Name"),
                    ["Description"] = Text(row, "Description"),
                    ["Format"] = Text(row, "Format"),
                    ["Duration"] = Num(row, "Duration"),
                    ["BrandKitId"] = GuidOf(row, "BrandKit"),
                    ["IsActive"] = ToScope(row).IsActive,
                    ["Version"] = Int(row, "Version", 1),
                    ["UpdatedOn"] = Date(row, "UpdatedOn") ?? Date(row, "CreatedOn"),
                    ["LastRender"] = render == null ? null : new Dictionary<string, object?>
                    {
                        ["Id"] = RowId(render),
                        ["Kind"] = Text(render, "Kind"),
                        ["Status"] = Text(render, "Status"),
                        ["FinishedAt"] = Date(render, "FinishedAt"),
                        // The thumbnail is a storage key; minting the URL is here, at
                        // the action boundary, never in the client.
                        ["PosterUrl"] = (Text(render, "PosterKey") is { } posterKey ? await TryMintUrl(posterKey) : null),
                    },
                });
            }

            // Projects keep the UpdatedOn-descending order built above.
            return SuccessCodes.Get().VideoStudioApp().PROJECTS_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Projects"] = projects,
                ["CanManage"] = manager,
            });
        });
    }

    /// <summary>The whole project, hydrated for the editor.</summary>
    public Task<APIResult> GetProject(object? obj)
    {
        return Run(nameof(GetProject), async () =>
        {
            // A null or unreadable payload becomes an empty model, so the project lookup below
            // decides what happens with a missing id.
            var input = VideoStudioJson.Read<ProjectIdModel>(obj) ?? new ProjectIdModel();
            // manage: false asks only for read access, so members with a grant can open the
            // editor.
            var project = await RequireProject(input.ProjectId, manage: false);

            var result = await ProjectView(project);

            // The timeline is loaded once, and each scene's clips are picked out of it by the
            // scene's row id, not queried per scene.
            var timeline = await LoadTimeline(project.Id);
            result["Scenes"] = timeline.Scenes.Select(scene => SceneView(scene, timeline.ClipsOf(RowId(scene)))).ToList();
            var lines = new List<object?>();
            // Voice line views are built one after another with awaits, which keeps them in the
            // timeline's order.
            foreach (var row in timeline.Lines)
                lines.Add(await VoiceLineView(row));
            result["VoiceLines"] = lines;

            // For non-managers the Members and Invites keys are absent, not empty.
            if (project.IsManager)
            {
                result["Members"] = await MembersOf(project.Id);
                result["Invites"] = await InvitesOf(project.Id);
            }
            return SuccessCodes.Get().VideoStudioApp().PROJECT_LOADED.GetAPIResult(result);
        });
    }

    /// <summary>The project header - everything but the timeline, roster and invites.</summary>
    private async Task<Dictionary<string, object?>> ProjectView(ProjectScope project)
    {
        var row = project.Row;

        // Lock - :LockedUntil is the source of truth and lapses on its own.
        var holder = GuidOf(row, "LockedBy");
        var until = Date(row, "LockedUntil");
        // A lock counts only when both holder and expiry are set and the expiry is still ahead.
        // For example, LockedUntil at 10:05 UTC read at 10:06 gives no Lock in the response, even
        // though LockedBy still holds an id.
        var locked = holder != null && until != null && until > DateTime.UtcNow;
        Dictionary<string, object?>? holderUser = null;
        // The holder's user row is looked up only for a live lock. If it is not found, holderUser
        // stays null and DisplayName receives null.
        if (locked)
            (await UsersByIds(new[] { holder!.Value })).TryGetValue(holder!.Value, out holderUser);

        // The brand kit and last render are loaded only when the row references them. A dangling
        // reference yields null rather than an error.
        var kit = GuidOf(row, "BrandKit") is Guid kitId
            ? await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", kitId) : null;
        var render = GuidOf(row, "LastRender") is Guid renderId
            ? await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", renderId) : null;

        // A missing Width or Height reads as 0, and a missing Fps falls back to
        // VideoFormats.DefaultFps. IsMine compares the lock holder with the scope's UserId.
        return new Dictionary<string, object?>
        {
            ["Id"] = project.Id,
            ["Name"] = project.Name,
            ["Description"] = Text(row, "Description"),
            ["Format"] = Text(row, "Format"),
            ["Width"] = Int(row, "Width", 0),
            ["Height"] = Int(row, "Height", 0),
            ["Fps"] = Int(row, "Fps", VideoFormats.DefaultFps),
            ["Duration"] = Num(row, "Duration"),
            ["Background"] = VideoStudioJson.Get(row, "Background"),
            ["Music"] = VideoStudioJson.Get(row, "Music"),
            ["Voice"] = Text(row, "Voice"),
            ["Version"] = project.Version,
            ["IsActive"] = project.IsActive,
            ["BrandKit"] = kit == null ? null : BrandKitView(kit),
            ["Lock"] = !locked ? null : new Dictionary<string, object?>
            {
                ["UserId"] = holder,
                ["Name"] = DisplayName(holderUser),
                ["Until"] = until,
                ["IsMine"] = holder == project.UserId,
            },
            ["LastRender"] = render == null ? null : RenderSummary(render),
            ["CanManage"] = project.IsManager,
            // The policy behind the final render - the client gates the control on it.
            ["CanRenderFinal"] = await IsPolicyAllowed("HWS_APP_VIDEO_STUDIO_RENDER"),
        };
    }

    /// <summary>Duplicates a project into a new one. Manager only. Every scene and
    /// clip, every voice line, every library asset comes along - asset ids remapped
    /// through the duplicated rows so clips keep pointing at their assets. Renders,
    /// locks and members stay behind - the copy opens like a fresh project.</summary>
    public Task<APIResult> DuplicateProject(object? obj)
    {
        return Run(nameof(DuplicateProject), async () =>
        {
            var input = VideoStudioJson.Read<DuplicateProjectModel>(obj) ?? new DuplicateProjectModel();
            // Read access to the source is checked first, then RequireManager separately enforces
            // the manager role before anything is written.
            var source = await RequireProject(input.ProjectId, manage: false);
            await RequireManager();

            // An explicit target format wins; otherwise the source's format is kept.
            var format = !string.IsNullOrWhiteSpace(input.Format)
                ? NormalizeFormat(input.Format)
                : Text(source.Row, "Format") ?? "9x16";

            // Without a usable name the source's name is reused with a suffix, so "Promo" becomes
            // "Promo (copy)".
            var name = Blank(input.Name) ?? source.Name + " (copy)";
            // Width and Height come from the canvas of the chosen format, not from the source row,
            // so picking another format resizes the copy. Version restarts at 1, and no lock or
            // render fields are written.
            var id = await Insert("HWS_APP_VIDEO_STUDIO_PROJECTS", new Dictionary<string, object?>
            {
                ["Organization"] = GuidOf(source.Row, "Organization"),
                ["Name"] = name,
                ["Description"] = Text(source.Row, "Description"),
                ["BrandKit"] = GuidOf(source.Row, "BrandKit"),
                ["Format"] = format,
                ["Width"] = VideoFormats.Canvas[format].Width,
                ["Height"] = VideoFormats.Canvas[format].Height,
                ["Fps"] = Int(source.Row, "Fps", VideoFormats.DefaultFps),
                ["Duration"] = Sec(Num(source.Row, "Duration")),
                ["Background"] = VideoStudioJson.Get(source.Row, "Background") is { } background ? VideoStudioJson.Serialize(background) : null,
                ["Music"] = VideoStudioJson.Get(source.Row, "Music") is { } music ? VideoStudioJson.Serialize(music) : null,
                ["Voice"] = Text(source.Row, "Voice"),
                ["Version"] = 1,
                ["IsActive"] = true,
                ["Template"] = GuidOf(source.Row, "Template"),
            }, source.UserId);

            try
            {
                // The target scope is built from the freshly inserted id, and CopyProjectContent
                // writes under the source's user.
                var target = await SystemProject(id);
                await CopyProjectContent(source, target, source.UserId);
            }
            catch
            {
                // Orphan rows must not survive a failed copy.
                await DeleteProjectData(id);
                // A bare throw rethrows the original exception after cleanup, keeping its stack
                // trace for Run.
                throw;
            }

            // The audit entry is written only after the content copy succeeded, and records the
            // source id as From.
            await Audit(id, "PROJECT", id, "DUPLICATE", null,
                new { From = source.Id, Name = name, Format = format }, source.UserId);

            return SuccessCodes.Get().VideoStudioApp().PROJECT_DUPLICATED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
        });
    }

    /// <summary>The content half of a duplicate: every asset, scene, clip and line, with
    /// asset references and scene membership remapped through the copy. Render jobs,
    /// locks and members stay behind. The caller has validated access.</summary>
    private async Task CopyProjectContent(ProjectScope source, ProjectScope target, Guid userId)
    {
        // Assets are copied before anything else so this old-to-new id map is complete when clips,
        // voice lines and music are remapped.
        var assetMap = new Dictionary<Guid, Guid>();
        foreach (var row in await Query("HWS_APP_VIDEO_STUDIO_ASSETS", new List<DatabaseQuerySearchItem> { InProject(source) }))
        {
            // Columns listed in StandardColumns are dropped and Project is pointed at the target.
            // Every other asset column is carried over as is.
            var fields = row.Where(pair => !StandardColumns.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            fields["Project"] = target.Id;
            assetMap[RowId(row)] = await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", fields, userId);
        }

        // Scenes, clips and lines are read once from the source timeline, so rows inserted into
        // the target are never re-read here.
        var timeline = await LoadTimeline(source.Id);
        var sceneMap = new Dictionary<Guid, Guid>();
        foreach (var scene in timeline.Scenes)
        {
            var id = await Insert("HWS_APP_VIDEO_STUDIO_SCENES", new Dictionary<string, object?>
            {
                ["Project"] = target.Id,
                ["Name"] = Text(scene, "Name"),
                ["Order"] = Int(scene, "Order", 0),
                ["Start"] = Sec(Num(scene, "Start")),
                ["End"] = Sec(Num(scene, "End")),
            }, userId);
            // The scene map lets voice lines below be reattached to the copied scenes.
            sceneMap[RowId(scene)] = id;

            // Clips are inserted under the new scene id as each scene is created, so they never
            // reference a source scene.
            foreach (var clip in timeline.ClipsOf(RowId(scene)))
            {
                // RemapAssetIds walks nested dictionaries and lists and returns new ones. Any key
                // equal to assetId, ignoring case, whose value parses to a mapped Guid is replaced
                // by the new id's string, and other values pass through. For example, {"AssetId":
                // A, "items": [{"assetId": B}]} with only A mapped becomes {"AssetId": "X",
                // "items": [{"assetId": B}]}.
                var props = VideoStudioJson.Get(clip, "Props");
                await Insert("HWS_APP_VIDEO_STUDIO_CLIPS", new Dictionary<string, object?>
                {
                    ["Project"] = target.Id,
                    ["Scene"] = id,
                    ["Track"] = Int(clip, "Track", 0),
                    ["Order"] = Int(clip, "Order", 0),
                    ["Type"] = Text(clip, "Type"),
                    ["Name"] = Text(clip, "Name"),
                    ["Props"] = props == null ? null : VideoStudioJson.Serialize(RemapAssetIds(props, assetMap)),
                    ["In"] = VideoStudioJson.Get(clip, "In") is { } inPoint ? VideoStudioJson.Serialize(inPoint) : null,
                    ["Out"] = VideoStudioJson.Get(clip, "Out") is { } outPoint ? VideoStudioJson.Serialize(outPoint) : null,
                    ["Start"] = Sec(Num(clip, "Start")),
                    ["End"] = Sec(Num(clip, "End")),
                }, userId);
            }
        }

        // Lines are copied after the scenes so their Scene references can be translated.
        foreach (var line in timeline.Lines)
        {
            // The audio asset survives only when it was among the copied assets. Otherwise it is
            // null, and the line below falls back to PENDING with no AudioHash.
            var audioAsset = GuidOf(line, "AudioAsset") is { } oldAsset && assetMap.TryGetValue(oldAsset, out var mapped) ? mapped : (Guid?)null;
            await Insert("HWS_APP_VIDEO_STUDIO_VOICE_LINES", new Dictionary<string, object?>
            {
                ["Project"] = target.Id,
                ["Scene"] = GuidOf(line, "Scene") is { } oldScene && sceneMap.TryGetValue(oldScene, out var newScene) ? newScene : null,
                ["Order"] = Int(line, "Order", 0),
                ["Text"] = Text(line, "Text"),
                ["Voice"] = Text(line, "Voice"),
                ["Start"] = Sec(Num(line, "Start")),
                ["Duration"] = Sec(Num(line, "Duration")),
                ["AudioAsset"] = audioAsset,
                ["TextHash"] = Text(line, "TextHash"),
                ["AudioHash"] = audioAsset == null ? null : Text(line, "AudioHash"),
                ["AudioFromAsset"] = audioAsset != null && IsAssetLine(line),
                ["Status"] = audioAsset == null ? "PENDING" : Text(line, "Status"),
            }, userId);
        }

        // The project-level music cue is asset-remapped the same way as a clip's props.
        var music = VideoStudioJson.Get(target.Row, "Music") as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        // A dictionary input always comes back from RemapAssetIds as a dictionary, so the project
        // row is updated whenever the cue has any entries.
        if (music.Count > 0 && RemapAssetIds(music, assetMap) is Dictionary<string, object?> remapped)
            await Update("HWS_APP_VIDEO_STUDIO_PROJECTS", target.Id, new Dictionary<string, object?>
            {
                ["Music"] = VideoStudioJson.Serialize(remapped),
            });
    }

    /// <summary>Props refer to library assets by id (clip.props.assetId); a duplicate's
    /// clips must point at the duplicated assets, so every known asset id inside any
    /// props blob is swapped through the asset map. Unknown ids pass through untouched.</summary>
    private static object? RemapAssetIds(object? value, IReadOnlyDictionary<Guid, Guid> map) => value switch
    {
        Dictionary<string, object?> obj => obj.ToDictionary(pair => pair.Key,
            pair => string.Equals(pair.Key, "assetId", StringComparison.OrdinalIgnoreCase)
                && VideoStudioJson.ToGuid(pair.Value) is { } source && map.TryGetValue(source, out var mapped) ? (object?)mapped.ToString() : RemapAssetIds(pair.Value, map)),
        List<object?> arr => arr.Select(item => RemapAssetIds(item, map)).ToList(),
        _ => value,
    };

    public Task<APIResult> DeleteProject(object? obj)
    {
        return Run(nameof(DeleteProject), async () =>
        {
            var input = VideoStudioJson.Read<DeleteProjectModel>(obj) ?? new DeleteProjectModel();
            // manage: true means only a caller with manage rights on this project reaches the
            // cancellation and delete steps.
            var project = await RequireProject(input.Id, manage: true);

            // Cancel in-flight renders so the worker drops them.
            var renders = await Query("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", new List<DatabaseQuerySearchItem> { InProject(project) });
            // A render with no Status is matched as an empty string against the active set.
            foreach (var active in renders.Where(job => RenderStatuses.Active.Contains(Text(job, "Status") ?? "")))
            {
                // A cancelled job gets a finish time, and its lease is cleared.
                await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", RowId(active), new Dictionary<string, object?>
                {
                    ["Status"] = "CANCELLED",
                    ["FinishedAt"] = DateTime.UtcNow,
                    ["LeaseUntil"] = null,
                });
            }

            // Only the project row is stamped. Scenes, clips, lines, assets and render rows stay
            // in the tables, and ListProjects hides the project via this field.
            await Update("HWS_APP_VIDEO_STUDIO_PROJECTS", project.Id, new Dictionary<string, object?>
            {
                ["DeletedOn"] = DateTime.UtcNow,
            });
            // The removed project's header is recorded as the before-state.
            await Audit(project.Id, "PROJECT", project.Id, "DELETE",
                new { Name = project.Name, Format = Text(project.Row, "Format"), Version = project.Version },
                null, project.UserId);
            // The response carries the deleted project's id.
            return SuccessCodes.Get().VideoStudioApp().PROJECT_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = project.Id });
        });
    }
}
