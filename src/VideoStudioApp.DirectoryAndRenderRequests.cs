/*
 * Part of VideoStudioApp that handles directory lookups, project invites and the render-job
 * endpoints. User details such as name and email are kept by the authentication provider, so they
 * are fetched through its batch lookup (UsersByIds) or its paged listing (UserDirectory) and
 * joined onto database rows by id. Invite reads go through PendingInvites, which deletes expired
 * rows as it meets them, so InvitesOf and InvitesFor only ever see live invites. The public render
 * methods each run inside Run, check project access through RequireProject, and read or write the
 * render jobs collection. RequestRender also validates a snapshot, reuses a matching active job,
 * and publishes every job it creates.
 */
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Dorravel.Workspace.Abstractions.Core;
using Microsoft.Extensions.Logging;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.Database;
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    /// <summary>
    /// Resolves user ids to directory rows (username/fullname/email) through the authentication
    /// provider's batch lookup, one request for the whole set instead of one per user.
    /// </summary>
    private async Task<Dictionary<Guid, Dictionary<string, object?>>> UsersByIds(IEnumerable<Guid> ids)
    {
        // Empty ids and duplicates are dropped before the call, so [A, A, Guid.Empty] becomes a
        // one-item request for A. If nothing is left, the provider is never called.
        List<Guid> wanted = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        Dictionary<Guid, Dictionary<string, object?>> users = new Dictionary<Guid, Dictionary<string, object?>>();
        if (wanted.Count == 0)
        {
            return users;
        }

        APIResult result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUsersByIds,
            Data = new GetUsersByIdsModel { Ids = wanted }
        });
        // A failed lookup is only logged, and an empty map is returned. Callers then see missing
        // entries, which become null fields, rather than an exception.
        if (!result.Success || result.Data is null)
        {
            _logger.LogWarning("[VideoStudio] Looking up {Count} users failed: {Message}", wanted.Count, result.Message);
            return users;
        }

        JsonElement rows = result.Data.ToElement();
        // Any non-array payload is treated as "no users found" rather than as an error.
        if (rows.ValueKind != JsonValueKind.Array)
        {
            return users;
        }
        foreach (JsonElement row in rows.EnumerateArray())
        {
            // Rows without a parseable Id are skipped. If an id appears twice, the later row
            // overwrites the earlier one.
            if (!Guid.TryParse(row.Prop("Id"), out Guid id))
            {
                continue;
            }
            // Fullname prefers the provider's DisplayName and falls back to a Fullname property
            // when DisplayName is absent.
            users[id] = new Dictionary<string, object?>
            {
                ["Username"] = row.Prop("Username"),
                ["Fullname"] = row.Prop("DisplayName") ?? row.Prop("Fullname"),
                ["Email"] = row.Prop("Email")
            };
        }
        return users;
    }

    private Task DeleteInvite(Guid inviteId)
    {
        // Goes through the shared Db helper. PendingInvites catches VideoStudioResultException
        // around this call, so that is the failure type it expects from here.
        return Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
        {
            Collection = "HWS_APP_VIDEO_STUDIO_PROJECT_INVITES",
            Id = inviteId
        });
    }

    /// <summary>
    /// Pending invites (not yet expired), optionally just one project's. Rows past their expiry
    /// are removed as they surface.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> PendingInvites(Guid? projectId = null)
    {
        // Without a project id, the query has no filter and returns invites across all projects,
        // which is what InvitesFor relies on.
        List<Dictionary<string, object?>> rows = await Query(
            "HWS_APP_VIDEO_STUDIO_PROJECT_INVITES",
            projectId is null ? null : new List<DatabaseQuerySearchItem> { Eq("Project", projectId.Value) });

        List<Dictionary<string, object?>> pending = new List<Dictionary<string, object?>>();
        foreach (Dictionary<string, object?> row in rows)
        {
            // A row with no readable ExpiresAt fails this pattern, so it is treated as expired and
            // deleted along with the overdue ones.
            if (Date(row, "ExpiresAt") is { } expiresAt && expiresAt > DateTime.UtcNow)
            {
                pending.Add(row);
                continue;
            }
            // Deletion failures are logged and the loop carries on. Either way the row is left out
            // of the result.
            try
            {
                await DeleteInvite(RowId(row));
            }
            catch (VideoStudioResultException ex)
            {
                _logger.LogWarning("[VideoStudio] Removing expired invite {Invite} failed: {Message}", RowId(row), ex.Result.Message);
            }
        }
        return pending;
    }

    /// <summary>
    /// Shapes a project's pending invites with when each was sent and when it expires, newest first.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> InvitesOf(Guid projectId)
    {
        // InvitedOn is stored as a nullable DateTime. In a descending sort, invites with no
        // CreatedOn end up last.
        return (await PendingInvites(projectId))
            .Select(row => new Dictionary<string, object?>
            {
                ["Id"] = RowId(row), ["Email"] = Text(row, "Email"),
                ["ExpiresAt"] = Date(row, "ExpiresAt"), ["InvitedOn"] = Date(row, "CreatedOn")
            })
            .OrderByDescending(invite => invite["InvitedOn"] as DateTime?)
            .ToList();
    }

    /// <summary>
    /// Pending invitations addressed to the caller's own email address. Email lives in the
    /// authentication provider, not here, so it is looked up first and a user with no resolvable
    /// address gets an empty list rather than a failure.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> InvitesFor(Guid userId)
    {
        Dictionary<Guid, Dictionary<string, object?>> directory = await UsersByIds(new[] { userId });
        // A missing directory entry or a null email normalises to an empty string, which leads to
        // the early empty return. The comparison below uses the same NormalizeEmail on both sides,
        // so case or spacing differences in stored emails do not block a match.
        string email = NormalizeEmail(directory.GetValueOrDefault(userId)?["Email"] as string);
        if (email.Length == 0)
        {
            return new List<Dictionary<string, object?>>();
        }

        List<Dictionary<string, object?>> mine = (await PendingInvites())
            .Where(row => NormalizeEmail(Text(row, "Email")) == email)
            .ToList();
        if (mine.Count == 0)
        {
            return new List<Dictionary<string, object?>>();
        }

        // Membership and live projects are loaded only after at least one matching invite exists,
        // which avoids the full project query for most users.
        HashSet<Guid> memberOf = await MemberProjectIds(userId);
        Dictionary<Guid, ProjectScope> projects = (await Query("HWS_APP_VIDEO_STUDIO_PROJECTS"))
            .Where(row => Date(row, "DeletedOn") is null)
            .Select(row => ToScope(row))
            .ToDictionary(p => p.Id);
        // The directory variable is reused here, now keyed by the inviters rather than the caller.
        // Rows with no InvitedBy map to Guid.Empty, and UsersByIds filters that out.
        directory = await UsersByIds(mine.Select(row => GuidOf(row, "InvitedBy") ?? Guid.Empty));

        List<Dictionary<string, object?>> invites = new List<Dictionary<string, object?>>();
        foreach (Dictionary<string, object?> row in mine)
        {
            Guid projectId = GuidOf(row, "Project") ?? Guid.Empty;
            if (!projects.TryGetValue(projectId, out ProjectScope? project))
            {
                // These rows are skipped but not deleted here. PendingInvites removes them once
                // ExpiresAt passes.
                continue; // owning project is gone; the invite outlived it until expiry
            }
            if (memberOf.Contains(projectId))
            {
                // Unlike the expiry cleanup, this delete is not wrapped in a try/catch, so a
                // failure here ends the whole call.
                await DeleteInvite(RowId(row)); // already a member; the invite is redundant
                continue;
            }
            invites.Add(new Dictionary<string, object?>
            {
                ["Id"] = RowId(row),
                ["ProjectId"] = projectId,
                ["ProjectName"] = project.Name,
                ["InvitedBy"] = DisplayName(directory.GetValueOrDefault(GuidOf(row, "InvitedBy") ?? Guid.Empty)),
                ["ExpiresAt"] = Date(row, "ExpiresAt")
            });
        }
        return invites;
    }

    /// <summary>
    /// The project's members with their directory details, sorted by name.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> MembersOf(Guid projectId)
    {
        List<Dictionary<string, object?>> rows = await Query(
            "HWS_APP_VIDEO_STUDIO_PROJECT_USERS",
            new List<DatabaseQuerySearchItem> { Eq("Project", projectId) });
        // Directory details for all members come from a single batched lookup. Membership rows
        // with no User still appear, with null name and email fields.
        Dictionary<Guid, Dictionary<string, object?>> directory = await UsersByIds(rows.Select(row => GuidOf(row, "User") ?? Guid.Empty));

        return rows.Select(row =>
            {
                Guid? userId = GuidOf(row, "User");
                Dictionary<string, object?>? user = userId is null ? null : directory.GetValueOrDefault(userId.Value);
                return new Dictionary<string, object?>
                {
                    ["UserId"] = userId, ["Username"] = user?["Username"], ["Fullname"] = user?["Fullname"],
                    ["Email"] = user?["Email"], ["AddedOn"] = Date(row, "CreatedOn")
                };
            })
            .OrderBy(member => member["Fullname"] as string ?? member["Username"] as string, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Every account on the platform, by name. Paged through the authentication provider so the
    /// whole population comes back; paging stops at a short page or once the reported total is
    /// reached.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> UserDirectory()
    {
        List<Dictionary<string, object?>> users = new List<Dictionary<string, object?>>();
        // Each page asks for MaxImportTerms users. The loop has no fixed bound and ends only
        // through the break conditions below.
        for (int skip = 0; ; skip += MaxImportTerms)
        {
            APIResult result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().ListUsers,
                Data = new ListUsersModel { Skip = skip, Take = MaxImportTerms }
            });
            if (!result.Success)
            {
                // Unlike UsersByIds, a provider failure here aborts the listing rather than
                // returning a partial list.
                throw new VideoStudioResultException(result);
            }
            JsonElement data = result.Data.ToElement();
            if (!data.TryGetProperty("Users", out JsonElement rows) || rows.ValueKind != JsonValueKind.Array)
            {
                // A response without a Users array ends paging and keeps whatever earlier pages
                // returned.
                break;
            }
            foreach (JsonElement row in rows.EnumerateArray())
            {
                if (Guid.TryParse(row.Prop("Id"), out Guid id))
                {
                    users.Add(new Dictionary<string, object?>
                    {
                        ["Id"] = id,
                        ["Username"] = row.Prop("Username") ?? "",
                        ["Fullname"] = row.Prop("DisplayName") ?? "",
                        ["Email"] = row.Prop("Email") ?? ""
                    });
                }
            }
            // A missing or non-integer Total counts as 0. The second break test then always holds,
            // so the listing stops after the first page.
            int overall = data.TryGetProperty("Total", out JsonElement total) && total.TryGetInt32(out int count) ? count : 0;
            // Paging stops on a short page or once the next skip would reach Total. For example,
            // if MaxImportTerms is 100 and Total is 250, pages at skip 0 and 100 continue, and
            // after skip 200 the check 300 >= 250 ends the loop.
            if (rows.GetArrayLength() < MaxImportTerms || skip + MaxImportTerms >= overall)
            {
                break;
            }
        }
        // Users whose DisplayName was missing have Fullname set to "" and so sort to the front.
        return users.OrderBy(user => user["Fullname"] as string, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task<APIResult> RequestRender(object? obj)
    {
        return Run("RequestRender", async () =>
        {
            RequestRenderModel request = obj.Read<RequestRenderModel>() ?? new RequestRenderModel();
            // Project access is resolved first, so requests for projects the caller cannot reach
            // fail before the policy or storage checks.
            ProjectScope project = await RequireProject(request.ProjectId);
            string kind = NormalizeRenderKind(request.Kind);
            // Only a finished export is checked against the render policy.
            if (kind == "FINAL" && !await IsPolicyAllowed("HWS_APP_VIDEO_STUDIO_RENDER"))
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().RENDER_NOT_ALLOWED, "");
            }
            // Storage is checked only after the policy check, so a FINAL render blocked by policy
            // reports RENDER_NOT_ALLOWED even when storage is also unavailable.
            RequireStorage();

            Snapshot snapshot = await BuildSnapshot(project, kind, request.At);
            if (snapshot.Problems.Count > 0)
            {
                // Only the first ten problems are joined into the error detail, which keeps the
                // message bounded for timelines with many faults.
                throw Fail(ErrorCodes.Get().VideoStudioApp().TIMELINE_NOT_VALID, string.Join("; ", snapshot.Problems.Take(10)));
            }

            // An identical render already in flight (same kind and project version, and for a
            // still the same frame) is returned instead of queueing a duplicate.
            Dictionary<string, object?>? twin = (await Query(
                "HWS_APP_VIDEO_STUDIO_RENDER_JOBS",
                new List<DatabaseQuerySearchItem> { InProject(project), Eq("Kind", kind) }))
                .FirstOrDefault(p => RenderStatuses.Active.Contains(Text(p, "Status") ?? "")
                    && Int(p, "ProjectVersion", 0) == project.Version
                    && (kind != "STILL" || Math.Abs(Num(p, "StillAt", 0d) - request.At.GetValueOrDefault()) < 0.0005));
            // A match counts only if it is active, has the same kind and project version, and, for
            // a STILL, has a StillAt within 0.0005 of the requested time. For example, 12.0004
            // matches a request at 12.0. When At is null, the comparison uses 0.
            if (twin is not null)
            {
                return SuccessCodes.Get().VideoStudioApp().RENDER_QUEUED.GetAPIResult(await RenderView(twin));
            }

            // The job starts at Step VOICE when the snapshot still has voice to generate,
            // otherwise at READY. It stores the serialised snapshot, so later steps use the
            // timeline as it was at request time.
            Guid jobId = await Insert("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", new Dictionary<string, object?>
            {
                ["Project"] = project.Id, ["Organization"] = GuidOf(project.Row, "Organization"),
                ["Kind"] = kind, ["Status"] = "QUEUED",
                ["Step"] = snapshot.VoicePending > 0 ? "VOICE" : "READY",
                ["Progress"] = 0, ["Snapshot"] = snapshot.Document.Serialize(),
                ["ProjectVersion"] = project.Version,
                ["StillAt"] = kind == "STILL" ? Sec(request.At!.Value) : null,
                ["Attempts"] = 0, ["RequestedBy"] = project.UserId
            }, project.UserId);

            if (kind == "FINAL")
            {
                // Only FINAL renders are audited, matching the policy check above.
                await Audit(project.Id, "RENDER", jobId, "RENDER_REQUESTED", null, new { Kind = kind, project.Version }, project.UserId);
            }
            if (kind != "STILL")
            {
                // Stills are not the project's render: LastRender tracks the latest non-still render.
                await Update("HWS_APP_VIDEO_STUDIO_PROJECTS", project.Id, new Dictionary<string, object?> { ["LastRender"] = jobId });
            }
            // The job is read back from storage so that the voice step, Publish and RenderView all
            // work on the row as stored rather than on the dictionary built for the insert.
            Dictionary<string, object?> job = (await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId))!;

            // Pending voice is generated inline within a bounded time budget.
            if (snapshot.VoicePending > 0)
            {
                // RunVoiceStep returns the updated job, which replaces the local copy before it is
                // published.
                job = await RunVoiceStep(job, InlineVoiceBudget);
            }
            await Publish(job);
            return SuccessCodes.Get().VideoStudioApp().RENDER_QUEUED.GetAPIResult(await RenderView(job));
        });
    }

    public Task<APIResult> GetRender(object? obj)
    {
        return Run("GetRender", async () =>
        {
            RenderIdModel request = obj.Read<RenderIdModel>() ?? new RenderIdModel();
            Guid userId = await RequireUser();   // a signed-in member who can already read the project that owns the job
            // The id is parsed and the job looked up before access is checked. An unknown id gives
            // NOT_FOUND, while a job in a project the caller cannot read fails inside
            // RequireProject.
            Dictionary<string, object?> job = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", ParseId(request.RenderId, "RenderId")) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "RenderId");
            await RequireProject(GuidOf(job, "Project") ?? Guid.Empty, userId);
            return SuccessCodes.Get().VideoStudioApp().RENDER_LOADED.GetAPIResult(await RenderView(job));
        });
    }

    public Task<APIResult> ListRenders(object? obj)
    {
        return Run("ListRenders", async () =>
        {
            ListRendersModel request = obj.Read<ListRendersModel>() ?? new ListRendersModel();
            ProjectScope project = await RequireProject(request.ProjectId);
            // A missing Limit gives 20 renders, and any value is clamped into the range 1 to 100,
            // so 0 becomes 1 and 500 becomes 100.
            int limit = Math.Clamp(request.Limit ?? 20, 1, 100);
            List<Dictionary<string, object?>> renders = new List<Dictionary<string, object?>>();
            // All of the project's jobs are fetched and then sorted newest first in memory, and
            // RenderView runs only for the first limit jobs.
            foreach (Dictionary<string, object?> job in (await Query("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", new List<DatabaseQuerySearchItem> { InProject(project) }))
                         .OrderByDescending(job => Date(job, "CreatedOn"))
                         .Take(limit))
            {
                renders.Add(await RenderView(job));
            }
            return SuccessCodes.Get().VideoStudioApp().RENDERS_LOADED.GetAPIResult(renders);
        });
    }

    public Task<APIResult> CancelRender(object? obj)
    {
        return Run("CancelRender", async () =>
        {
            RenderIdModel request = obj.Read<RenderIdModel>() ?? new RenderIdModel();
            Guid userId = await RequireUser();
            Guid jobId = ParseId(request.RenderId, "RenderId");
            Dictionary<string, object?> job = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "RenderId");
            ProjectScope project = await RequireProject(GuidOf(job, "Project") ?? Guid.Empty, userId);
            // Only jobs whose status is in RenderStatuses.Active can be cancelled. Any other
            // status is echoed in the error detail.
            if (!RenderStatuses.Active.Contains(Text(job, "Status") ?? ""))
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().RENDER_NOT_CANCELLABLE, Text(job, "Status") ?? "");
            }
            // LeaseUntil is cleared together with the status change so the job is no longer shown
            // as leased.
            await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId, new Dictionary<string, object?>
            {
                ["Status"] = "CANCELLED", ["FinishedAt"] = DateTime.UtcNow, ["LeaseUntil"] = null
            });
            if (Text(job, "Kind") == "FINAL")
            {
                // The audit "before" value is the status read before the update, which is why the
                // earlier job row is used here instead of the re-read one.
                await Audit(project.Id, "RENDER", jobId, "RENDER_CANCELLED", new { Status = Text(job, "Status") }, new { Status = "CANCELLED" }, userId);
            }
            // The row is read again after the update so that Publish and the response both carry
            // the CANCELLED status and FinishedAt.
            Dictionary<string, object?>? cancelled = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
            await Publish(cancelled!);
            return SuccessCodes.Get().VideoStudioApp().RENDER_CANCELLED.GetAPIResult(await RenderView(cancelled!));
        });
    }

    /// <summary>
    /// Scheduled job entry point for the render sweep.
    /// </summary>
    public Task<APIResult> RunRenderSweepJob(object? obj)
    {
        return Run("RunRenderSweepJob", async () =>
        {
            // SweepRenders is called with int.MaxValue, and its result becomes the payload of
            // JOB_RUN_COMPLETED. The obj argument is not read.
            return SuccessCodes.Get().VideoStudioApp().JOB_RUN_COMPLETED.GetAPIResult(await SweepRenders(int.MaxValue));
        });
    }
}
