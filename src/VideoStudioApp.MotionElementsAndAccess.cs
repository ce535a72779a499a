/*
 * Motion elements are reusable timeline pieces kept in an organization's brand kits, and this part
 * of VideoStudioApp saves, deletes and shapes them, together with the access checks the rest of
 * the app depends on. Saving validates the input, copies any project assets the element refers to
 * into the brand kit, and rewrites its props to point at those copies. Access passes through
 * RequireUser, then the cached manager policy, then project scope and membership; RequireUnlocked,
 * CheckVersion and BumpVersion guard project writes. Install updates run the Organization column
 * migration for version 0.0.4.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.Authorization;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    public Task<APIResult> SaveMotionElement(object obj)
    {
        return Run(nameof(SaveMotionElement), async () =>
        {
            await RequireManager();
            var userId = await RequireUser();
            // An unreadable body fails here with DATA_NOT_VALID before anything is written;
            // manager rights have already been checked above.
            var input = VideoStudioJson.Read<SaveMotionElementModel>(obj)
                ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID);

            // Editing only a name.
            if (!string.IsNullOrWhiteSpace(input.Id))
            {
                // With an Id, only the name is rewritten; brand kit, type, props and timing in the
                // input are ignored, and the element must already exist in a brand kit of the
                // caller's organization.
                var rename = ParseId(input.Id, "Id");
                // FindMotionElement returns null both for a missing Id and for an element whose
                // brand kit row cannot be found, so both report NOT_FOUND.
                if (await FindMotionElement(rename) == null)
                    throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "Id");
                await Update("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", rename, new() { ["Name"] = CheckName(input.Name, "Name") });
                return SuccessCodes.Get().VideoStudioApp().MOTION_ELEMENT_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = rename });
            }

            // New element: the lot, checked end to end.
            var kitId = await RequireBrandKitId(input.BrandKitId);
            var name = CheckName(input.Name, "Name");
            // A missing type becomes an empty string, which the known-types check then rejects
            // with a message that names it.
            var type = input.Type?.Trim() ?? "";
            if (!TimelineSchema.ElementTypes.Contains(type))
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Type: unknown element type '{type}'");
            // A missing Duration counts as 0 and is rejected, so every new element needs one; 0.2
            // itself is accepted.
            var duration = input.Duration ?? 0;
            if (duration < 0.2 || duration > MaxMotionSeconds)
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Duration must be 0.2 to {MaxMotionSeconds} seconds");
            // Arrays, strings and null props are all refused; only a JSON object whose raw text
            // fits within MaxMotionPropsBytes gets through.
            if (input.Props is not { ValueKind: JsonValueKind.Object } props || props.GetRawText().Length > MaxMotionPropsBytes)
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Props must be an object of at most 64 KB");
            var fadeIn = CheckMotionAnimation(input.In, "In", TimelineSchema.AnimationPresets);
            var fadeOut = CheckMotionAnimation(input.Out, "Out", TimelineSchema.ExitPresets);

            // The project is optional, but without one every referenced asset has to belong to the
            // target kit already.
            ProjectScope? project = string.IsNullOrWhiteSpace(input.ProjectId)
                ? null : await RequireProject(input.ProjectId!);

            // The sub-tree's own assets travel with it to the kit; everything else stays put.
            var assetMap = new Dictionary<Guid, Guid>();
            // Each distinct asset id is handled once. An asset already in the kit is kept as it
            // is. A project asset is copied into the kit, and assetMap records old id to new id so
            // the stored props can be rewritten.
            foreach (var assetId in AssetIdsIn(VideoStudioJson.ToClr(props)))
            {
                var asset = await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", assetId)
                    ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, $"Props: asset {assetId}");
                if (GuidOf(asset, "BrandKit") == kitId)
                    continue;
                if (project == null || GuidOf(asset, "Project") != project.Id)
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Props: asset {assetId} is neither the kit's nor the project's");
                // The standard columns are left out of the copy so the insert produces a fresh row
                // of its own rather than repeating the source row's identity.
                var copy = asset.Where(pair => !StandardColumns.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                // Clearing Project makes the copy belong to the brand kit alone, detached from the
                // project it came from.
                copy["Project"] = null;
                copy["BrandKit"] = kitId;
                assetMap[assetId] = await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", copy, userId);
            }

            // Copies are inserted before the element, so the props stored here already carry the
            // new asset ids from assetMap.
            var id = await Insert("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", new Dictionary<string, object?>
            {
                ["Name"] = name,
                ["BrandKit"] = kitId,
                ["Type"] = type,
                ["Props"] = VideoStudioJson.Serialize(RemapAssetIds(VideoStudioJson.ToClr(props), assetMap)),
                ["In"] = fadeIn,
                ["Out"] = fadeOut,
                ["Duration"] = Sec(duration),
                ["Width"] = input.Width is > 0 and <= 8192 ? input.Width : null,
                ["Height"] = input.Height is > 0 and <= 8192 ? input.Height : null
            }, userId);
            return SuccessCodes.Get().VideoStudioApp().MOTION_ELEMENT_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
        });
    }

    public Task<APIResult> DeleteMotionElement(object obj)
    {
        return Run(nameof(DeleteMotionElement), async () =>
        {
            await RequireManager();
            // A null body becomes an empty model, so a missing Id is rejected by ParseId like any
            // other bad Id.
            var input = VideoStudioJson.Read<MotionElementIdModel>(obj) ?? new MotionElementIdModel();
            var id = ParseId(input.Id, "Id");
            if (await FindMotionElement(id) == null)
                throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "Id");
            // The element is removed by Id only after FindMotionElement has confirmed that its
            // brand kit resolves for this caller.
            await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
            {
                Collection = "HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS",
                Id = id
            });
            return SuccessCodes.Get().VideoStudioApp().MOTION_ELEMENT_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
        });
    }

    // A motion element whose brand kit is the caller organization's, or null: another
    // organization's element, reached through its brand kit, is as good as none.
    private async Task<Dictionary<string, object?>?> FindMotionElement(Guid id)
    {
        // An element with no BrandKit value is looked up against Guid.Empty, which is expected to
        // find no kit, so the element comes back null.
        return await FindRow("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", id) is { } element
            && await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", GuidOf(element, "BrandKit") ?? Guid.Empty) != null ? element : null;
    }

    /// <summary>
    /// Shapes a stored row into the outward API form: Id and BrandKitId are exposed under these
    /// names, and the JSON columns are returned as stored.
    /// </summary>
    private static Dictionary<string, object?> MotionView(Dictionary<string, object?> row)
    {
        return new()
        {
            ["Id"] = RowId(row),
            ["BrandKitId"] = GuidOf(row, "BrandKit"),
            ["Name"] = Text(row, "Name"),
            ["Type"] = Text(row, "Type"),
            ["Props"] = VideoStudioJson.Get(row, "Props"),
            ["In"] = VideoStudioJson.Get(row, "In"),
            ["Out"] = VideoStudioJson.Get(row, "Out"),
            ["Duration"] = Num(row, "Duration"),
            ["Width"] = VideoStudioJson.Get(row, "Width") == null ? null : Int(row, "Width"),
            ["Height"] = VideoStudioJson.Get(row, "Height") == null ? null : Int(row, "Height"),
            ["CreatedOn"] = Date(row, "CreatedOn")
        };
    }

    // A motion element's enter/exit presets come from TimelineSchema; validated against the
    // known set rather than released as an opaque blob that breaks a render later carrying
    // no sign of what went wrong.
    private static string? CheckMotionAnimation(JsonElement? animation, string field, HashSet<string> presets)
    {
        // An absent or JSON-null animation is optional and stores null.
        if (animation == null || animation.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        // Any non-object, such as the bare string "fade", has no preset and fails the check below.
        var preset = animation.Value.ValueKind == JsonValueKind.Object
            ? VideoStudioJson.Prop(animation.Value, "preset") : null;
        if (preset == null || !presets.Contains(preset))
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{field} needs a known preset");
        // The whole object, including any extra settings beside the preset, is stored as its raw
        // JSON text.
        return animation.Value.GetRawText();
    }

    // Every asset a stored timeline references, at any nesting depth. A reference is an
    // "assetId" value holding a Guid.
    private static IEnumerable<Guid> AssetIdsIn(object? value)
    {
        return value switch
        {
            Dictionary<string, object?> record => record
                .SelectMany(pair => string.Equals(pair.Key, "assetId", StringComparison.OrdinalIgnoreCase)
                    && pair.Value is string id && Guid.TryParse(id, out var assetId)
                    ? new[] { assetId }
                    : AssetIdsIn(pair.Value))
                .Distinct(),
            List<object?> items => items.SelectMany(AssetIdsIn).Distinct(),
            _ => []
        };
    }

    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        // The callback runs once for each script version UpdateScriptRange selects; here the only
        // listed version is 0.0.4.
        return await UpdateScriptRange.RunAsync(currentVersion, targetVersion, ["0.0.4"],
            version => RunInstallUpdateScript(componentContext, version));
    }

    // 0.0.4: every listed collection gains the Organization column, backfilled.
    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        if (version == "0.0.4")
        {
            return await OrganizationColumnMigration.AddAndBackfillAsync(
                componentContext.Actions, componentContext.Environment, OrganizationCollections);
        }
        // For any version other than 0.0.4 there is nothing to run, and success is reported.
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }

    public Task<APIResult> ManageProjects(object obj)
    {
        // Reports the component as loaded without reading obj; RenderPolicy below works the same
        // way.
        return Task.FromResult(SuccessCodes.Get().DorravelWorkspace().COMPONENT_LOADED.GetAPIResult());
    }

    public Task<APIResult> RenderPolicy(object obj)
    {
        return Task.FromResult(SuccessCodes.Get().DorravelWorkspace().COMPONENT_LOADED.GetAPIResult());
    }

    private bool IsCurrentUserRoot()
    {
        // With no HTTP context, an empty principal carries no claims, so the caller is not treated
        // as root.
        var user = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal();
        var isRootClaim = user.Claims.FirstOrDefault(c => c.Type == nameof(JWTClaimTypes.IsRoot));
        // Only a claim whose value parses as true grants root; a missing claim or a value such as
        // "yes" gives false.
        return isRootClaim != null && bool.TryParse(isRootClaim.Value, out var isRoot) && isRoot;
    }

    private async Task<bool> IsPolicyAllowed(string action)
    {
        // Root skips both the policy call and the per-request cache.
        if (IsCurrentUserRoot())
        {
            return true;
        }
        // The answer is cached in HttpContext.Items under a key that includes the action name, so
        // each request asks the authorization provider at most once per action.
        var key = "HWS_APP_VIDEO_STUDIO_ALLOWED_" + action;
        var items = _contextAccessor?.HttpContext?.Items;
        if (items != null && items.TryGetValue(key, out var cached) && cached is bool cachedBool)
        {
            return cachedBool;
        }
        var allowed = false;
        try
        {
            var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Authorization().IsActionAllowed,
                Data = new IsActionAllowedModel()
                {
                    ComponentCode = GetCode(),
                    ActionName = action
                }
            });
            allowed = result.Success;
        }
        catch (Exception ex)
        {
            // A failing check is logged and counts as denied. That false is cached too, so the
            // rest of the request is denied without asking again.
            _logger.LogWarning("[VideoStudio] Checking the {Action} policy failed: {Message}", action, ex.Message);
        }

        if (items != null)
        {
            items[key] = allowed;
        }
        return allowed;
    }

    private Task<bool> IsProjectManager() => IsPolicyAllowed("HWS_APP_VIDEO_STUDIO_MANAGE_PROJECTS");

    // Everything that changes what others see is the manager's alone.
    private async Task RequireManager()
    {
        await RequireUser();
        // RequireUser runs first so an anonymous caller fails on identity before the policy is
        // consulted.
        if (!await IsProjectManager()) throw Fail(ErrorCodes.Get().VideoStudioApp().PROJECT_ACCESS_DENIED);
    }

    // The projects a user is a member of (their join rows).
    private async Task<HashSet<Guid>> MemberProjectIds(Guid userId) => (await Query("HWS_APP_VIDEO_STUDIO_PROJECT_USERS", [Eq("User", userId)]))
        .Select(row => GuidOf(row, "Project")).Where(id => id != null).Select(id => id!.Value).ToHashSet();

    private static ProjectScope ToScope(Dictionary<string, object?> row, Guid userId = default, bool manager = false) => new()
    {
        Id = RowId(row),
        Name = Text(row, "Name") ?? "",
        IsActive = VideoStudioJson.Get(row, "IsActive") == null || VideoStudioJson.ToBool(VideoStudioJson.Get(row, "IsActive"), true),
        Row = row,
        UserId = userId,
        IsManager = manager
    };

    // Loads a project and checks the caller against its scope. manage => manager-only
    // (renaming, retiring, membership). Members get edit access.
    private async Task<ProjectScope> RequireProject(string? projectId, bool manage = false)
    {
        var userId = await RequireUser();
        var id = ParseId(projectId, "ProjectId");
        // Parses the string id and resolves the caller, then defers to the Guid overload for the
        // scope and membership checks.
        return await RequireProject(id, userId, manage);
    }

    private async Task<ProjectScope> RequireProject(Guid id, Guid userId, bool manage = false)
    {
        var row = await FindRow("HWS_APP_VIDEO_STUDIO_PROJECTS", id)
            ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "ProjectId");
        // The caller's organization only: another tenant's record is as good as none.
        if (GuidOf(row, "Organization") != await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions)
            || Date(row, "DeletedOn") != null)
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "ProjectId");
        // The organization and deletion checks come first, so another tenant's project reports
        // NOT_FOUND rather than access denied.
        var manager = await IsProjectManager();
        // Managers pass every case. A non-manager always fails when manage is set, and otherwise
        // needs a membership row for this project.
        if (!manager && (manage || !(await MemberProjectIds(userId)).Contains(id)))
            throw Fail(ErrorCodes.Get().VideoStudioApp().PROJECT_ACCESS_DENIED);
        return ToScope(row, userId, manager);
    }

    // Loads a project without checking a caller; a missing row throws.
    private async Task<ProjectScope> SystemProject(Guid id)
    {
        var row = await FindRow("HWS_APP_VIDEO_STUDIO_PROJECTS", id)
            ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "ProjectId");
        // The scope has a default UserId and IsManager false, so a later RequireUnlocked sees any
        // live lock as someone else's.
        return ToScope(row);
    }

    // Projects that are neither deleted nor inactive.
    private async Task<List<ProjectScope>> ActiveProjects()
    {
        var rows = await Query("HWS_APP_VIDEO_STUDIO_PROJECTS");
        // Deleted rows are dropped before conversion; inactive ones are dropped after, using the
        // IsActive flag ToScope derives.
        return rows.Where(row => Date(row, "DeletedOn") == null).Select(row => ToScope(row)).Where(project => project.IsActive).ToList();
    }

    // Another user's unexpired lock blocks the write; the error names the holder.
    private async Task RequireUnlocked(ProjectScope project)
    {
        var holder = GuidOf(project.Row, "LockedBy");
        var until = Date(project.Row, "LockedUntil");
        // There is no block without both a holder and an expiry, once the expiry has passed, or
        // when the caller holds the lock themselves.
        if (holder == null || until == null || until <= DateTime.UtcNow || holder == project.UserId) return;
        var holders = await UsersByIds([holder.Value]);
        throw Fail(ErrorCodes.Get().VideoStudioApp().PROJECT_LOCKED,
            DisplayName(holders.GetValueOrDefault(holder.Value)) ?? holder.Value.ToString());
    }

    // Optimistic concurrency on save: the caller echoes back the version it read. Where
    // required, a missing version is rejected.
    private static void CheckVersion(ProjectScope project, int? expected, bool required)
    {
        if (expected == null)
        {
            if (required) throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, "Version");
            return;
        }
        // Example: the caller read version 2 but the project is now at 3, so the save fails with
        // VERSION_CONFLICT carrying "3".
        if (expected.Value != project.Version)
            throw Fail(ErrorCodes.Get().VideoStudioApp().VERSION_CONFLICT, project.Version.ToString());
    }

    // Bumps the version, saving any other changes with it.
    private async Task<int> BumpVersion(ProjectScope project, Dictionary<string, object?>? changes = null)
    {
        var next = project.Version + 1;
        // The caller's changes are copied before Version is added, so their dictionary is left
        // unchanged.
        var record = changes == null ? [] : new Dictionary<string, object?>(changes);
        record["Version"] = next;
        await Update("HWS_APP_VIDEO_STUDIO_PROJECTS", project.Id, record);
        // The scope's in-memory Version still holds the old value; callers need this returned
        // number, such as 4 after 3.
        return next;
    }
}
