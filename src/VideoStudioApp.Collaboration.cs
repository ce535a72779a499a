/*
 * Implements project collaboration for the video studio: edit locks, project membership, email
 * invites and cascading project deletion, plus small input normalizers and validators. Each public
 * endpoint is wrapped in Run under its own name, reads its JSON input into a model (falling back
 * to an empty model), then resolves the caller's access through RequireProject, RequireUser or
 * RequireManager before touching data. Membership lives as project/user rows in ProjectUsers, and
 * invites are ProjectInvites rows keyed by lowercased email. Accepting an invite turns it into a
 * membership row and then deletes it. No state is held in memory: every step reads or writes the
 * database collections or the stored-object area.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Core.Builders;
using Dorravel.Workspace.Abstractions.FileStorage;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio
{
    public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
    {
        /// <summary>
        /// Removes a project and everything it owns, then frees stored objects that no remaining
        /// row references.
        /// </summary>
        private async Task DeleteProjectData(Guid projectId)
        {
            // Render and asset rows are read before any deletion because their object keys are
            // needed at the end, after the rows themselves are gone.
            List<Dictionary<string, object?>> renders = await Query(VideoStudioCollections.RenderJobs, [Eq(VideoStudioFields.Project, projectId)]);
            List<Dictionary<string, object?>> assets = await Query(VideoStudioCollections.Assets, [Eq(VideoStudioFields.Project, projectId)]);
            await DeleteRows(VideoStudioCollections.RenderJobs, renders.Select(RowId));

            List<Dictionary<string, object?>> lines = await Query(VideoStudioCollections.VoiceLines, [Eq(VideoStudioFields.Project, projectId)]);
            await DeleteRows(VideoStudioCollections.VoiceLines, lines.Select(RowId));

            List<Dictionary<string, object?>> clips = await Query(VideoStudioCollections.Clips, [Eq(VideoStudioFields.Project, projectId)]);
            await DeleteRows(VideoStudioCollections.Clips, clips.Select(RowId));

            List<Dictionary<string, object?>> scenes = await Query(VideoStudioCollections.Scenes, [Eq(VideoStudioFields.Project, projectId)]);
            await DeleteRows(VideoStudioCollections.Scenes, scenes.Select(RowId));
            // Asset rows are deleted here, before the shared-key check further down, so that check
            // only sees assets belonging to other projects.
            await DeleteRows(VideoStudioCollections.Assets, assets.Select(RowId));

            List<Dictionary<string, object?>> invites = await Query(VideoStudioCollections.ProjectInvites, [Eq(VideoStudioFields.Project, projectId)]);
            await DeleteRows(VideoStudioCollections.ProjectInvites, invites.Select(RowId));

            List<Dictionary<string, object?>> members = await Query(VideoStudioCollections.ProjectUsers, [Eq(VideoStudioFields.Project, projectId)]);
            await DeleteRows(VideoStudioCollections.ProjectUsers, members.Select(RowId));

            // Audit entries are kept, not deleted; only their project reference is set to null,
            // one update per entry.
            List<Dictionary<string, object?>> logs = await Query(VideoStudioCollections.AuditLog, [Eq(VideoStudioFields.Project, projectId)]);
            foreach (Dictionary<string, object?> log in logs) await Update(VideoStudioCollections.AuditLog, RowId(log), new Dictionary<string, object?>
            {
                [VideoStudioFields.Project] = null
            });
            // The project record itself goes only after all rows that point at it have been
            // removed or detached.
            await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
            {
                Collection = VideoStudioCollections.Projects,
                Id = projectId
            });

            // Collects both output and poster keys from every render; Text may yield null, which
            // OfType drops, and Distinct avoids deleting the same key twice, e.g. two renders
            // sharing one poster key give a single delete.
            string[] objects = renders
                .SelectMany(row => new[] { Text(row, VideoStudioFields.OutputKey), Text(row, VideoStudioFields.PosterKey) })
                .OfType<string>().Distinct().ToArray();
            foreach (string key in objects) await DeleteStoredObject(key);

            // Only assets for which OwnsFile holds contribute keys; others leave their stored
            // object untouched.
            string[] files = assets.Where(OwnsFile).Select(row => Text(row, VideoStudioFields.ObjectKey)).OfType<string>().Distinct().ToArray();
            foreach (string key in files)
            {
                // A key is deleted only when no asset row anywhere still uses it, so an object
                // shared with another project survives.
                List<Dictionary<string, object?>> shared = await Query(VideoStudioCollections.Assets, [Eq(VideoStudioFields.ObjectKey, key)]);
                if (shared.Count == 0) await DeleteStoredObject(key);
            }
        }

        public Task<APIResult?> LockProject(object? obj) => Run(nameof(LockProject), async () =>
        {
            LockProjectModel input = VideoStudioJson.Read<LockProjectModel>(obj) ?? new LockProjectModel();
            ProjectScope project = await RequireProject(input.ProjectId, false);
            // A lock held by someone else blocks the call unless the caller both asks for Force
            // and is a manager; a forcing manager overwrites any current lock.
            if (!input.Force.GetValueOrDefault() || !project.IsManager) await RequireUnlocked(project);
            // The lock expires at now plus LockRules.Lifetime in UTC; calling again while holding
            // it extends it the same way.
            DateTime until = DateTime.UtcNow.Add(LockRules.Lifetime);
            await Update(VideoStudioCollections.Projects, project.Id, new Dictionary<string, object?>
            {
                [VideoStudioFields.LockedBy] = project.UserId,
                [VideoStudioFields.LockedUntil] = until
            });
            // The project's Version is returned with the lock so the client knows which state it
            // locked.
            return SuccessCodes.Get().VideoStudioApp().LOCK_TAKEN.GetAPIResult(new Dictionary<string, object?>
            {
                ["ProjectId"] = project.Id,
                ["Until"] = until,
                ["Version"] = project.Version
            });
        });

        public Task<APIResult?> UnlockProject(object? obj) => Run(nameof(UnlockProject), async () =>
        {
            ProjectIdModel input = VideoStudioJson.Read<ProjectIdModel>(obj) ?? new ProjectIdModel();
            ProjectScope project = await RequireProject(input.ProjectId, false);
            // Clears the lock only when one is set and the caller holds it or is a manager;
            // otherwise nothing is written.
            if (GuidOf(project.Row, VideoStudioFields.LockedBy) is Guid lockedBy && (lockedBy == project.UserId || project.IsManager))
                await Update(VideoStudioCollections.Projects, project.Id, new Dictionary<string, object?>
                {
                    [VideoStudioFields.LockedBy] = null,
                    [VideoStudioFields.LockedUntil] = null
                });
            // The released result is returned whether or not the lock fields were actually
            // cleared.
            return SuccessCodes.Get().VideoStudioApp().LOCK_RELEASED.GetAPIResult(new Dictionary<string, object?> { ["ProjectId"] = project.Id });
        });

        public Task<APIResult?> AddProjectMember(object? obj) => Run(nameof(AddProjectMember), async () =>
        {
            AddProjectMemberModel input = VideoStudioJson.Read<AddProjectMemberModel>(obj) ?? new AddProjectMemberModel();
            ProjectScope project = await RequireProject(input.ProjectId, true);
            Guid memberId;
            // A parseable, non-empty UserId is used as is; Guid.Empty or an unparseable value
            // falls through to the email lookup.
            if (Guid.TryParse(input.UserId, out memberId) && memberId != Guid.Empty) { }
            else if (!string.IsNullOrWhiteSpace(input.Email))
            {
                // FindUserByEmail returns Guid.Empty for an unknown email, which is turned into
                // USER_NOT_FOUND.
                memberId = await FindUserByEmail(input.Email.Trim());
                if (memberId == Guid.Empty) throw Fail(ErrorCodes.Get().VideoStudioApp().USER_NOT_FOUND, input.Email.Trim());
            }
            else throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, nameof(input.UserId));
            // Rejects a duplicate membership for the same project and user before inserting.
            List<Dictionary<string, object?>> already = await Query(VideoStudioCollections.ProjectUsers,
                [Eq(VideoStudioFields.Project, project.Id), Eq(VideoStudioFields.User, memberId)]);
            if (already.Count > 0) throw Fail(ErrorCodes.Get().VideoStudioApp().ALREADY_MEMBER);

            // The row is written with the acting user as userId, not the new member.
            await Insert(VideoStudioCollections.ProjectUsers, new Dictionary<string, object?>
            {
                [VideoStudioFields.Project] = project.Id,
                [VideoStudioFields.User] = memberId
            }, userId: project.UserId);

            // Answers with the refreshed member list rather than the single new row.
            return SuccessCodes.Get().VideoStudioApp().MEMBER_ADDED.GetAPIResult(await MembersOf(project.Id));
        });

        public Task<APIResult?> RemoveProjectMember(object? obj) => Run(nameof(RemoveProjectMember), async () =>
        {
            RemoveProjectMemberModel input = VideoStudioJson.Read<RemoveProjectMemberModel>(obj) ?? new RemoveProjectMemberModel();
            ProjectScope project = await RequireProject(input.ProjectId, true);
            Guid memberId = ParseId(input.UserId, nameof(input.UserId));
            List<Dictionary<string, object?>> memberships = await Query(VideoStudioCollections.ProjectUsers,
                [Eq(VideoStudioFields.Project, project.Id), Eq(VideoStudioFields.User, memberId)]);
            // Deletes every matching membership row; when there are none the call still succeeds
            // and returns the member list.
            await DeleteRows(VideoStudioCollections.ProjectUsers, memberships.Select(RowId));
            return SuccessCodes.Get().VideoStudioApp().MEMBER_REMOVED.GetAPIResult(await MembersOf(project.Id));
        });

        public Task<APIResult?> InviteProjectMember(object? obj) => Run(nameof(InviteProjectMember), async () =>
        {
            InviteProjectMemberModel input = VideoStudioJson.Read<InviteProjectMemberModel>(obj) ?? new InviteProjectMemberModel();
            ProjectScope project = await RequireProject(input.ProjectId, true);
            string email = NormalizeEmail(input.Email);
            if (email.Length == 0) throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, nameof(input.Email));
            if (!IsEmail(email)) throw Fail(ErrorCodes.Get().VideoStudioApp().EMAIL_NOT_VALID, email);

            Guid existing = await FindUserByEmail(email);
            // An invite is refused when the email already maps to a user who is a member of this
            // project.
            if (existing != Guid.Empty
                && (await Query(VideoStudioCollections.ProjectUsers,
                    [Eq(VideoStudioFields.Project, project.Id), Eq(VideoStudioFields.User, existing)])).Count > 0)
                throw Fail(ErrorCodes.Get().VideoStudioApp().ALREADY_MEMBER);
            // Only pending invites are checked, so a new invite can be sent when no pending one
            // has the same normalized email.
            List<Dictionary<string, object?>> pending = await PendingInvites(project.Id);
            if (pending.Any(row => NormalizeEmail(Text(row, VideoStudioFields.Email)) == email))
                throw Fail(ErrorCodes.Get().VideoStudioApp().ALREADY_INVITED, email);

            // The invite expires at now plus VideoStudioInvites.Lifetime in UTC and records who
            // sent it.
            await Insert(VideoStudioCollections.ProjectInvites, new Dictionary<string, object?>
            {
                [VideoStudioFields.Project] = project.Id,
                [VideoStudioFields.Email] = email,
                [VideoStudioFields.ExpiresAt] = DateTime.UtcNow.Add(VideoStudioInvites.Lifetime),
                [VideoStudioFields.InvitedBy] = project.UserId
            }, userId: project.UserId);

            return SuccessCodes.Get().VideoStudioApp().INVITE_SENT.GetAPIResult(await InvitesOf(project.Id));
        });

        public Task<APIResult?> CancelProjectInvite(object? obj) => Run(nameof(CancelProjectInvite), async () =>
        {
            CancelProjectInviteModel input = VideoStudioJson.Read<CancelProjectInviteModel>(obj) ?? new CancelProjectInviteModel();
            ProjectScope project = await RequireProject(input.ProjectId, true);
            Guid inviteId = ParseId(input.InviteId, nameof(input.InviteId));
            // The invite is deleted only if it belongs to this project, so an id from another
            // project is silently ignored and the invite list is still returned.
            if ((await Query(VideoStudioCollections.ProjectInvites,
                [Eq(VideoStudioFields.Id, inviteId), Eq(VideoStudioFields.Project, project.Id)])).Count > 0)
                await DeleteInvite(inviteId);
            return SuccessCodes.Get().VideoStudioApp().INVITE_CANCELLED.GetAPIResult(await InvitesOf(project.Id));
        });

        public Task<APIResult?> GetMyInvites(object? obj) => Run(nameof(GetMyInvites), async () =>
        {
            Guid userId = await RequireUser();
            return SuccessCodes.Get().VideoStudioApp().INVITES_LOADED.GetAPIResult(await InvitesFor(userId));
        });

        public Task<APIResult?> RespondToInvite(object? obj) => Run(nameof(RespondToInvite), async () =>
        {
            Guid userId = await RequireUser();
            RespondToInviteModel input = VideoStudioJson.Read<RespondToInviteModel>(obj) ?? new RespondToInviteModel();
            Guid inviteId = ParseId(input.InviteId, nameof(input.InviteId));
            // The invite is searched only among those InvitesFor returns for the caller, so a user
            // can respond only to an invite in that list; anything else is INVITE_NOT_FOUND.
            Dictionary<string, object?> invite = (await InvitesFor(userId)).FirstOrDefault(i => VideoStudioJson.ToGuid(i[VideoStudioFields.Id]) == inviteId) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().INVITE_NOT_FOUND);
            // Rows from InvitesFor expose the project under the "ProjectId" key; a missing value
            // becomes Guid.Empty.
            Guid projectId = VideoStudioJson.ToGuid(invite["ProjectId"]) ?? Guid.Empty;
            // On accept, a membership row is inserted only if the caller is not already a member,
            // so accepting twice adds no duplicate.
            if (input.Accept && (await Query(VideoStudioCollections.ProjectUsers,
                [Eq(VideoStudioFields.Project, projectId), Eq(VideoStudioFields.User, userId)])).Count == 0)
                await Insert(VideoStudioCollections.ProjectUsers, new Dictionary<string, object?>
                {
                    [VideoStudioFields.Project] = projectId,
                    [VideoStudioFields.User] = userId
                }, userId: userId);
            // The invite is removed whether it was accepted or declined.
            await DeleteInvite(inviteId);
            return input.Accept
                ? SuccessCodes.Get().VideoStudioApp().INVITE_ACCEPTED.GetAPIResult(new Dictionary<string, object?> { ["ProjectId"] = projectId })
                : SuccessCodes.Get().VideoStudioApp().INVITE_DECLINED.GetAPIResult(new Dictionary<string, object?> { ["ProjectId"] = projectId });
        });

        public Task<APIResult?> GetUsers(object? obj) => Run(nameof(GetUsers), async () =>
        {
            // Only a manager may list the user directory.
            await RequireManager();
            return SuccessCodes.Get().VideoStudioApp().USERS_LOADED.GetAPIResult(await UserDirectory());
        });

        /// <summary>
        /// Shared filter that limits a query to rows of the given project.
        /// </summary>
        private static DatabaseQuerySearchItem InProject(ProjectScope project)
            => Eq(VideoStudioFields.Project, project.Id);

        private static string NormalizeFormat(string? format)
        {
            // Missing format defaults to "9x16", then is trimmed, lowercased and ':' becomes 'x',
            // e.g. " 16:9 " gives "16x9"; the result must be a key of VideoFormats.Canvas.
            string value = (format ?? "9x16").Trim().ToLowerInvariant().Replace(":", "x");
            if (!VideoFormats.Canvas.ContainsKey(value)) throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Format");
            return value;
        }

        private static int NormalizeFps(int? fps)
        {
            // A missing fps takes the default; any given value must appear in AllowedFps or the
            // call fails naming "Fps".
            if (fps is null) return VideoFormats.DefaultFps;
            if (!VideoFormats.AllowedFps.Contains(fps.Value)) throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Fps");
            return fps.Value;
        }

        /// <summary>
        /// Absent or JSON null gives null, an object gives its raw JSON text, and arrays, strings,
        /// numbers or booleans fail as DATA_NOT_VALID naming the field.
        /// </summary>
        private static string? JsonOrNull(JsonElement value, string field) => value.ValueKind switch
        {
            JsonValueKind.Undefined => null,
            JsonValueKind.Object => value.GetRawText(),
            JsonValueKind.Null => null,
            _ => throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, field)
        };

        // Invites are stored lowercased; matching and lookups must normalize the same way.
        private static string NormalizeEmail(string? email) => (email ?? "").Trim().ToLowerInvariant();

        private static bool IsEmail(string email)
        {
            int at = email.IndexOf('@');
            return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1
                && !email.EndsWith('.') && !email.Any(char.IsWhiteSpace);
        }

        /// <summary>
        /// Prefers a non-empty Fullname, then Username, then Email; keys are read with the indexer,
        /// so each key reached must be present in the dictionary.
        /// </summary>
        private static string? DisplayName(Dictionary<string, object?>? user)
            => user?["Fullname"] as string is { Length: > 0 } fullname ? fullname : user?["Username"] as string ?? user?[VideoStudioFields.Email] as string;

        private async Task<Guid> FindUserByEmail(string email)
        {
            var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().FindUserIdByEmail,
                Data = new FindUserIdByEmailModel { Email = email }
            });
            // Any failed action, or data whose text is not a Guid, yields Guid.Empty, which
            // callers treat as no such user.
            return result.Success && Guid.TryParse(result.Data?.ToString(), out Guid id) ? id : Guid.Empty;
        }
    }
}
