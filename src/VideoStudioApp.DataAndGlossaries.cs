/*
 * Data layer for the video studio app, with glossary endpoints built on it. Query, FindRow,
 * Insert, Update and DeleteRows send Get, Insert, Update and Delete actions to the database
 * provider, and each row comes back as a column-to-value dictionary. For collections listed in
 * OrganizationLibraries, reads are filtered by the session's organization and inserts are stamped
 * with it. SessionOrganizationAsync looks that organization up once per request and keeps it in
 * HttpContext.Items. The row accessors turn raw column values into typed values, and Audit writes
 * to the audit log. Each glossary endpoint checks for a user or a manager before it touches data.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    #region ----[ Provider access ]--

    /// <summary>Runs a provider query and returns its rows (empty list when none).</summary>
    private async Task<List<Dictionary<string, object?>>> Query(
        string collection,
        List<DatabaseQuerySearchItem>? conditions = null,
        SelectSettings? select = null)
    {
        // The organization filter is added only when the collection is organization-scoped and the
        // session resolves an organization; otherwise the caller's conditions go through
        // unchanged.
        if (OrganizationLibraries.Contains(collection) &&
            await SessionOrganizationAsync() is { } organization)
        {
            // The collection expression builds a new list, so the caller's conditions list is not
            // modified.
            conditions = [.. (conditions ?? []), Eq("Organization", organization)];
        }

        var result = await _componentContext.Actions.RunAction(
            new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = conditions ?? [],
                    SelectSettings = select ?? new SelectSettings()
                }
            },
            null);

        if (!result.Success)
        {
            // NO_DATA_FOUND is treated as an empty result, not an error, so lookups such as
            // FindRow get null instead of an exception.
            if (result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            {
                return [];
            }
            // Any other provider failure is raised as a VideoStudioResultException that carries
            // the failed result.
            throw new VideoStudioResultException(result);
        }

        // Every returned row is passed through Normalize with JsonColumns.All before the caller
        // sees it.
        return VideoStudioJson.Rows(result.Data)
            .Select(row => VideoStudioJson.Normalize(row, JsonColumns.All))
            .ToList();
    }

    /// <summary>
    /// The session's organization, cached per request. List queries of an
    /// organization-scoped library also run under it, so nobody else's
    /// workspaces are readable.
    /// </summary>
    private async Task<Guid?> SessionOrganizationAsync()
    {
        // A missing accessor, HttpContext or unauthenticated user yields null, which means no
        // organization scoping is applied.
        var http = _contextAccessor?.HttpContext;
        if (http?.User?.Identity?.IsAuthenticated != true)
        {
            return null;
        }

        // The cache is used only when it holds a Guid.
        if (http.Items.TryGetValue("HWS_APP_VIDEO_STUDIO_ORGANIZATION", out var cached) && cached is Guid cachedOrganization)
        {
            return cachedOrganization;
        }

        var organization = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
        // A null organization is stored too, but it fails the Guid check above, so the lookup runs
        // again on the next call in the same request.
        http.Items["HWS_APP_VIDEO_STUDIO_ORGANIZATION"] = organization;
        return organization;
    }

    /// <summary>Returns one row by id, or null.</summary>
    private async Task<Dictionary<string, object?>?> FindRow(string collection, Guid id)
    {
        // Because this goes through Query, an organization-scoped row of another organization is
        // filtered out and reads as null.
        var rows = await Query(
            collection,
            [Eq("Id", id)]);

        return rows.FirstOrDefault();
    }

    /// <summary>Inserts a row and returns its new id. Null values are dropped so the column defaults apply.</summary>
    private async Task<Guid> Insert(string collection, Dictionary<string, object?> data, Guid? userId = null)
    {
        // A consumer's records always carry their workspace: the session's
        // organization is set on every new row of an organization-scoped library.
        if (OrganizationLibraries.Contains(collection) &&
            await SessionOrganizationAsync() is { } organization)
        {
            // The dictionary is copied so the caller's data is left unchanged, and any
            // Organization value the caller set is overwritten by the session's.
            data = new Dictionary<string, object?>(data) { ["Organization"] = organization };
        }

        // Null-valued entries are removed before the insert, and a null or empty userId is sent as
        // null.
        var result = await Db(
            Actions.Get().Provider().Database().InsertRecord,
            new InsertRecordModel
            {
                Collection = collection,
                Data = data
                    .Where(pair => pair.Value is not null)
                    .ToDictionary(pair => pair.Key, pair => pair.Value!),
                UserId = userId is null || userId == Guid.Empty ? null : userId
            });

        // If the provider result yields no id, the insert fails with SAVE_FAILED naming the
        // collection.
        var id = VideoStudioJson.InsertedId(result.Data);
        return id ?? throw Fail(ErrorCodes.Get().VideoStudioApp().SAVE_FAILED, collection);
    }

    /// <summary>Patches a row by id.</summary>
    private async Task Update(string collection, Guid id, Dictionary<string, object?> data)
    {
        // An empty patch returns early without calling the provider.
        if (data.Count == 0)
        {
            return;
        }

        // Unlike Insert, null values are kept in the patch; DeleteGlossary sends Glossary = null
        // this way. No organization filter or stamp is added here.
        await Db(
            Actions.Get().Provider().Database().UpdateRecordById,
            new UpdateRecordByIdModel
            {
                Collection = collection,
                Id = id,
                Data = data.ToDictionary(pair => pair.Key, pair => pair.Value)
            });
    }

    /// <summary>Deletes rows by ids (empty ids are skipped).</summary>
    private async Task DeleteRows(string collection, IEnumerable<Guid> ids)
    {
        // Empty ids are removed and duplicates collapsed, so [a, Empty, a, b] becomes [a, b]; if
        // nothing is left, no delete is sent.
        var list = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (list.Count == 0)
        {
            return;
        }

        await Db(
            Actions.Get().Provider().Database().DeleteRecordsByIds,
            new DeleteRecordsByIdsModel
            {
                Collection = collection,
                Ids = list
            });
    }

    #endregion

    #region ----[ Row accessors ]----

    /// <summary>The row's id, or <see cref="Guid.Empty"/>.</summary>
    private static Guid RowId(IDictionary<string, object?> row) =>
        VideoStudioJson.ToGuid(VideoStudioJson.Get(row, "Id")) ?? Guid.Empty;

    /// <summary>
    /// Reads a column as text through VideoStudioJson.ToText.
    /// </summary>
    private static string Text(IDictionary<string, object?> row, string column) =>
        VideoStudioJson.ToText(VideoStudioJson.Get(row, column));

    /// <summary>
    /// Reads a column as a nullable Guid.
    /// </summary>
    private static Guid? GuidOf(IDictionary<string, object?> row, string column) =>
        VideoStudioJson.ToGuid(VideoStudioJson.Get(row, column));

    /// <summary>
    /// A missing or null column returns the fallback directly; otherwise the value goes through
    /// ToDecimal with the fallback and is cast to double.
    /// </summary>
    private static double Num(IDictionary<string, object?> row, string column, double fallback = 0) =>
        VideoStudioJson.Get(row, column) is null
            ? fallback
            : (double)VideoStudioJson.ToDecimal(VideoStudioJson.Get(row, column), (decimal)fallback);

    /// <summary>
    /// Reads a column as an int, using the fallback when ToInt gives it back.
    /// </summary>
    private static int Int(IDictionary<string, object?> row, string column, int fallback = 0) =>
        VideoStudioJson.ToInt(VideoStudioJson.Get(row, column), fallback);

    /// <summary>
    /// Reads a column as a nullable DateTime.
    /// </summary>
    private static DateTime? Date(IDictionary<string, object?> row, string column) =>
        VideoStudioJson.ToDate(VideoStudioJson.Get(row, column));

    /// <summary>Empty-to-null for optional text columns.</summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>A decimal second count, rounded for the JSON bundle.</summary>
    private static decimal Sec(double value) => Math.Round((decimal)value, 3);

    /// <summary>Parses a client-supplied id, or fails with REQUIRED_FIELD_MISSING.</summary>
    private static Guid ParseId(string? value, string field)
    {
        // The value is trimmed before parsing, and an empty Guid is rejected just like unparseable
        // text, with the field name in the error.
        if (!Guid.TryParse(value?.Trim(), out var id) || id == Guid.Empty)
        {
            throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, field);
        }
        return id;
    }

    #endregion

    #region ----[ Audit ]----

    /// <summary>
    /// Appends one row to the audit log — "who changed what, when". Never
    /// throws: the change it describes has already happened.
    /// </summary>
    private async Task Audit(Guid? projectId, string entity, Guid entityId,
        string action, object? before, object? after, Guid actor)
    {
        // Insert gets the actor as userId, so Guid.Empty is sent as no user while the Actor column
        // records SYSTEM.
        try
        {
            await Insert(
                "HWS_APP_VIDEO_STUDIO_AUDIT_LOG",
                new Dictionary<string, object?>
                {
                    ["Project"] = projectId,
                    ["Actor"] = actor == Guid.Empty ? "SYSTEM" : actor.ToString(),
                    ["Action"] = action,
                    ["Entity"] = entity,
                    ["EntityId"] = entityId.ToString(),
                    ["Before"] = before is null ? null : VideoStudioJson.Serialize(before),
                    ["After"] = after is null ? null : VideoStudioJson.Serialize(after)
                },
                actor);
        }
        catch (Exception exception)
        {
            // Only the exception message is logged, not the exception object.
            _logger.LogError(
                "[VideoStudio] Audit of {Action} on {Entity} {Id} failed: {Message}",
                action,
                entity,
                entityId,
                exception.Message);
        }
    }

    #endregion

    #region ----[ Glossaries ]----

    /// <summary>
    /// The organization's glossaries, each with its term and translation-row
    /// counts — ordered by name.
    /// </summary>
    public Task<APIResult> ListGlossaries(object obj) => Run("ListGlossaries", async () =>
    {
        // Any signed-in user may list; CanManage tells the client whether edit actions apply.
        await RequireUser();

        // All terms are loaded in one query and matched to glossaries in memory, which avoids a
        // query per glossary.
        var terms = await Query("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS");
        var glossaries = (await Query("HWS_APP_VIDEO_STUDIO_GLOSSARIES"))
            .OrderBy(row => Text(row, "Name"), StringComparer.OrdinalIgnoreCase)
            .Select(row =>
            {
                // A term belongs to a glossary when its Glossary column equals the glossary row's
                // id.
                var own = terms
                    .Where(term => GuidOf(term, "Glossary") == RowId(row))
                    .ToList();
                var summary = GlossaryView(row);
                summary["Terms"] = own.Count;
                // Counts the pronunciation entries across all of the glossary's terms, so two
                // terms with 2 and 3 entries give 5.
                summary["Pronunciations"] = own.Sum(term => Entries(term, "Pronunciations").Count);
                summary["Translations"] = own.Sum(term => Entries(term, "Translations").Count);
                // Counts terms, not entries, whose DoNotTranslate flag reads as true.
                summary["DoNotTranslate"] = own.Count(term =>
                    VideoStudioJson.ToBool(VideoStudioJson.Get(term, "DoNotTranslate")));
                return summary;
            })
            .ToList();

        return SuccessCodes.Get().VideoStudioApp().GLOSSARIES_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Glossaries"] = glossaries,
            ["CanManage"] = await IsProjectManager()
        });
    });

    /// <summary>One glossary with its terms and the brand kits attached to it.</summary>
    public Task<APIResult> GetGlossary(object obj) => Run("GetGlossary", async () =>
    {
        await RequireUser();

        // A missing body becomes an empty model, and RequireGlossary decides how a missing id
        // fails.
        var request = VideoStudioJson.Read<GlossaryIdModel>(obj) ?? new GlossaryIdModel();
        var glossary = await RequireGlossary(request.GlossaryId);

        var view = GlossaryView(glossary);
        // The terms are queried by glossary id and sorted by term, ignoring case.
        view["Terms"] = (await Query(
                "HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS",
                [Eq("Glossary", RowId(glossary))]))
            .OrderBy(row => Text(row, "Term"), StringComparer.OrdinalIgnoreCase)
            .Select(TermView)
            .ToList();
        // All brand kits are loaded and filtered in memory, keeping only the id and name of those
        // that point at this glossary.
        view["BrandKits"] = (await Query("HWS_APP_VIDEO_STUDIO_BRAND_KITS"))
            .Where(kit => GuidOf(kit, "Glossary") == RowId(glossary))
            .Select(kit => new Dictionary<string, object?>
            {
                ["Id"] = RowId(kit),
                ["Name"] = Text(kit, "Name")
            })
            .ToList();
        view["CanManage"] = await IsProjectManager();

        return SuccessCodes.Get().VideoStudioApp().GLOSSARY_LOADED.GetAPIResult(view);
    });

    /// <summary>Creates (no Id) or renames/redescribes (with Id) a glossary.</summary>
    public Task<APIResult> SaveGlossary(object obj) => Run("SaveGlossary", async () =>
    {
        // The manager check runs before the user is resolved; the user id is used only as the
        // creator on insert.
        await RequireManager();
        var user = await RequireUser();

        // An unreadable or null body fails with DATA_NOT_VALID.
        var request = VideoStudioJson.Read<SaveGlossaryModel>(obj)
            ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID);
        var data = new Dictionary<string, object?>
        {
            ["Name"] = CheckName(request.Name, "Name")
        };
        // A null Description is left out, so an update keeps the stored text; an empty string
        // clears it.
        if (request.Description is not null)
        {
            data["Description"] = request.Description.Trim();
        }

        Guid id;
        // A blank Id means create; any other value must name an existing glossary, or
        // RequireGlossary fails.
        if (string.IsNullOrWhiteSpace(request.Id))
        {
            id = await Insert("HWS_APP_VIDEO_STUDIO_GLOSSARIES", data, user);
        }
        else
        {
            // The id saved comes from the stored row, not from the request text.
            id = RowId(await RequireGlossary(request.Id));
            await Update("HWS_APP_VIDEO_STUDIO_GLOSSARIES", id, data);
        }

        return SuccessCodes.Get().VideoStudioApp().GLOSSARY_SAVED.GetAPIResult(
            new Dictionary<string, object?> { ["Id"] = id });
    });

    /// <summary>Deletes a glossary together with its terms; kits pointing at it revert to none.</summary>
    public Task<APIResult> DeleteGlossary(object obj) => Run("DeleteGlossary", async () =>
    {
        await RequireManager();

        var request = VideoStudioJson.Read<GlossaryIdModel>(obj) ?? new GlossaryIdModel();
        var glossary = await RequireGlossary(request.GlossaryId);
        var id = RowId(glossary);

        // Kit references are cleared first, so no brand kit is left pointing at a deleted
        // glossary.
        foreach (var kit in (await Query("HWS_APP_VIDEO_STUDIO_BRAND_KITS"))
            .Where(kit => GuidOf(kit, "Glossary") == id))
        {
            await Update("HWS_APP_VIDEO_STUDIO_BRAND_KITS", RowId(kit), new Dictionary<string, object?>
            {
                ["Glossary"] = null
            });
        }

        // The terms are found by glossary id and deleted in one batch; when there are none,
        // DeleteRows sends nothing.
        var terms = await Query(
            "HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS",
            [Eq("Glossary", id)]);
        await DeleteRows("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", terms.Select(RowId));

        // The glossary row itself is deleted last, after its kits and terms have been handled.
        await Db(
            Actions.Get().Provider().Database().DeleteRecordById,
            new DeleteRecordByIdModel
            {
                Collection = "HWS_APP_VIDEO_STUDIO_GLOSSARIES",
                Id = id
            });

        // The deleted glossary's id is returned so the client can remove it from its list.
        return SuccessCodes.Get().VideoStudioApp().GLOSSARY_DELETED.GetAPIResult(
            new Dictionary<string, object?> { ["Id"] = id });
    });

    #endregion
}
