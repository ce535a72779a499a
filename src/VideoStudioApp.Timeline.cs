/*
 * Handles a project's timeline rows (scenes, clips, voice lines) and the project's duration.
 * ApplyTemplate copies a template snapshot into a project: first the assets, then scenes with
 * their clips, then voice lines, and finally the project row. SaveTimeline validates and lays out
 * every scene before writing anything. It then reconciles the input with the stored rows, bumps
 * the project version and returns the reloaded timeline through SceneView and ClipView.
 * GetTimelineSnapshot builds a render snapshot and mints a url for each referenced asset, and
 * CheckPropTimes reports Props times that fall outside their clip.
 */
using System.Text.Json;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    /// <summary>Copies a template snapshot's scene/clip/asset rows into a project.</summary>
    private async Task ApplyTemplate(ProjectScope project, JsonElement snapshot, Guid userId)
    {
        // A snapshot that is not a JSON object leaves the project untouched: no rows are copied
        // and the duration is not updated.
        if (snapshot.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // Maps each template asset id to the id of its copy in this project, so RemapAssetIds can
        // re-point clip Props and Music at the project's own copies.
        Dictionary<Guid, Guid> assetMap = new();

        // Ids that do not parse, or whose row is not found, are skipped and get no entry in
        // assetMap. If an id is listed twice, it is copied twice and the map keeps the second
        // copy.
        foreach (string? id in VideoStudioJson.Array(snapshot, "Assets").Select(item => item.GetString()))
        {
            if (Guid.TryParse(id, out Guid assetId)
                && await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", assetId) is { } original)
            {
                // Drops the StandardColumns so that Insert assigns them for the new row; only the
                // content columns are carried over before the row is re-pointed at this project.
                Dictionary<string, object?> copy = original
                    .Where(pair => !StandardColumns.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                copy["Project"] = project.Id;
                assetMap[assetId] = await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", copy, userId);
            }
        }

        // Scene ids are kept in insertion order so that a voice line's SceneIndex can pick its
        // scene by position further down.
        List<Guid> sceneIds = new();
        double duration = 0;
        int order = 0;

        foreach (JsonElement scene in VideoStudioJson.Array(snapshot, "Scenes"))
        {
            // A scene without Start begins at the latest end seen so far, and a scene without End
            // gets zero length. For example, after scenes ending at 5 and 3, the next timing-less
            // scene starts at 5.
            double start = TryProp(scene, "Start", out JsonElement se) && se.ValueKind == JsonValueKind.Number
                ? se.GetDouble() : duration;
            double end = TryProp(scene, "End", out JsonElement ee) && ee.ValueKind == JsonValueKind.Number
                ? ee.GetDouble() : start;

            Guid sceneId = await Insert("HWS_APP_VIDEO_STUDIO_SCENES", new()
            {
                ["Project"] = project.Id,
                ["Name"] = VideoStudioJson.Prop(scene, "Name"),
                ["Order"] = order++,
                ["Start"] = Sec(start),
                ["End"] = Sec(end)
            }, userId);
            sceneIds.Add(sceneId);
            // Max rather than assignment, so a scene placed earlier in time cannot shrink the
            // running duration.
            duration = Math.Max(duration, end);

            int clipOrder = 0;
            foreach (JsonElement clip in VideoStudioJson.Array(scene, "Clips"))
            {
                // Props are remapped to the copied asset ids and serialized only when present;
                // otherwise the column is null.
                object? props = TryProp(clip, "Props", out JsonElement p)
                    ? RemapAssetIds(VideoStudioJson.ToClr(p), assetMap) : null;
                // Clip times are relative to the scene start. A missing End defaults to the scene
                // length, so a scene from 2 to 7 gives its clip an End of 5. A missing Track falls
                // back to the clip's position.
                await Insert("HWS_APP_VIDEO_STUDIO_CLIPS", new()
                {
                    ["Project"] = project.Id,
                    ["Scene"] = sceneId,
                    ["Type"] = VideoStudioJson.Prop(clip, "Type"),
                    ["Name"] = VideoStudioJson.Prop(clip, "Name"),
                    ["Track"] = TryProp(clip, "Track", out JsonElement tr) && tr.ValueKind == JsonValueKind.Number
                        ? tr.GetInt32() : clipOrder,
                    ["Order"] = clipOrder++,
                    ["Start"] = Sec(TryProp(clip, "Start", out JsonElement cs) && cs.ValueKind == JsonValueKind.Number
                        ? cs.GetDouble() : 0),
                    ["End"] = Sec(TryProp(clip, "End", out JsonElement ce) && ce.ValueKind == JsonValueKind.Number
                        ? ce.GetDouble() : end - start),
                    ["Props"] = props == null ? null : VideoStudioJson.Serialize(props),
                    ["In"] = TryProp(clip, "In", out JsonElement fi) && fi.ValueKind == JsonValueKind.Object ? fi.GetRawText() : null,
                    ["Out"] = TryProp(clip, "Out", out JsonElement fo) && fo.ValueKind == JsonValueKind.Object ? fo.GetRawText() : null
                }, userId);
            }
        }

        // Read once, outside the loop; it is the voice hashed for any line that names no voice of
        // its own.
        string? projectVoice = await ProjectVoice(project);
        int lineOrder = 0;
        foreach (JsonElement line in VideoStudioJson.Array(snapshot, "Lines"))
        {
            string text = VideoStudioJson.Prop(line, "Text") ?? "";
            // Empty lines are skipped without consuming an order slot, so the stored Order values
            // stay contiguous.
            if (text.Length == 0)
            {
                continue;
            }
            string? voice = VideoStudioJson.Prop(line, "Voice");
            // A missing, negative or out-of-range SceneIndex stores the line with no scene.
            int sceneIndex = TryProp(line, "SceneIndex", out JsonElement si) && si.ValueKind == JsonValueKind.Number
                ? si.GetInt32() : -1;
            // Each copied line starts with zero Duration and PENDING status. Its TextHash combines
            // the text with the effective voice: the line's own, else the project's, else empty.
            await Insert("HWS_APP_VIDEO_STUDIO_VOICE_LINES", new()
            {
                ["Project"] = project.Id,
                ["Scene"] = sceneIndex >= 0 && sceneIndex < sceneIds.Count ? sceneIds[sceneIndex] : null,
                ["Order"] = lineOrder++,
                ["Text"] = text,
                ["Voice"] = voice,
                ["Start"] = Sec(TryProp(line, "Start", out JsonElement ls) && ls.ValueKind == JsonValueKind.Number
                    ? ls.GetDouble() : 0),
                ["Duration"] = 0m,
                ["TextHash"] = VoiceHash(text, voice ?? projectVoice ?? ""),
                ["Status"] = "PENDING"
            }, userId);
        }

        // The duration is always written. Music is set only when the template has a Music object
        // and the project has none, and Voice only when the project has none, so settings already
        // on the project win.
        Dictionary<string, object?> update = new() { ["Duration"] = Sec(duration) };
        if (TryProp(snapshot, "Music", out JsonElement music) && music.ValueKind == JsonValueKind.Object
            && project.Row.GetValueOrDefault("Music") == null)
        {
            update["Music"] = VideoStudioJson.Serialize(RemapAssetIds(VideoStudioJson.ToClr(music), assetMap));
        }
        if (Text(project.Row, "Voice") == null && VideoStudioJson.Prop(snapshot, "Voice") is { } templateVoice)
        {
            update["Voice"] = templateVoice;
        }
        await Update("HWS_APP_VIDEO_STUDIO_PROJECTS", project.Id, update);
    }

    /// <summary>
    /// Replaces a project's scene/clip content with the supplied timeline.
    /// </summary>
    public Task<APIResult> SaveTimeline(object? obj)
    {
        return Run("SaveTimeline", async () =>
        {
            // Input that cannot be read fails with DATA_NOT_VALID.
            SaveTimelineModel input = VideoStudioJson.Read<SaveTimelineModel>(obj)
                ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "");
            // The project, lock and version checks all run before any row is touched, so a
            // rejected save changes nothing.
            ProjectScope project = await RequireProject(input.ProjectId, false);
            await RequireUnlocked(project);
            CheckVersion(project, input.Version, true);

            // Only a null Scenes list is rejected. An empty list passes and, through the reconcile
            // below, deletes every stored scene and clip.
            if (input.Scenes is not { } scenes)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, "Scenes");
            }
            // The asset list is loaded once and passed to ValidateElement for every clip.
            Dictionary<Guid, string> usable = await UsableAssets(project);

            List<string> problems = new();
            // A scene without its own Start/End/Duration is laid out right after the one before it
            // (and from time 0 at the front), exactly as the timing-less clips in them already
            // work. Explicit timings still win.
            List<(SceneInput Scene, double Start, double End)> laidOut = new();
            double cursor = 0;
            for (int s = 0; s < scenes.Count; s++)
            {
                SceneInput scene = scenes[s];
                double start = scene.Start ?? cursor;
                // -1 marks "no End and no Duration", which the end <= start test then rejects.
                // With the cursor at 4 and Duration 3 the scene spans 4 to 7, and the next scene
                // without Start begins at 7.
                double end = scene.End ?? (scene.Duration is { } sceneDuration ? start + sceneDuration : -1);
                string where = $"scene {s + 1}"
                    + (string.IsNullOrWhiteSpace(scene.Name) ? "" : " (" + scene.Name!.Trim() + ")");
                if (start < 0 || end <= start)
                {
                    problems.Add($"{where}: needs Start >= 0 and an End (or Duration) after it");
                    // A rejected scene neither advances the cursor nor has its clips checked, so
                    // the later scenes are laid out as if it were absent.
                    continue;
                }
                laidOut.Add((scene, start, end));
                cursor = end;

                List<ClipInput> clips = scene.Clips ?? new();
                for (int c = 0; c < clips.Count; c++)
                {
                    ClipInput clip = clips[c];
                    string clipWhere = $"{where}, clip {c + 1}";
                    double clipStart = clip.Start ?? 0;
                    double clipEnd = clip.End ?? (end - start);
                    // The 0.001 allowance absorbs rounding: in a 5-second scene, a clip End of
                    // 5.0005 passes but 5.01 is reported.
                    if (clipStart < 0 || clipEnd <= clipStart || clipEnd > (end - start) + 0.001)
                    {
                        problems.Add($"{clipWhere}: Start and End are seconds from the scene start, inside the scene");
                    }
                    ValidateElement(clip.Type?.Trim(), clip.Props, clip.In, clip.Out, clipWhere, usable, problems, false);
                }
            }
            if (problems.Count > 0)
            {
                // Only the first ten problems are reported, joined by semicolons; nothing has been
                // written at this point.
                throw Fail(ErrorCodes.Get().VideoStudioApp().TIMELINE_NOT_VALID, string.Join("; ", problems.Take(10)));
            }

            // Reconcile against what is actually stored, not against the editor's ids: rows the
            // submitted timeline still names are updated in place (so their ids - what Voice Lines
            // point at - never change), the ones it left out are deleted. The editor does
            // not have to invent fresh ids.
            Timeline stored = await LoadTimeline(project.Id);
            HashSet<Guid> storedScenes = stored.Scenes.Select(RowId).ToHashSet();
            HashSet<Guid> storedClips = stored.Clips.Select(RowId).ToHashSet();
            HashSet<Guid> keptScenes = new();
            HashSet<Guid> keptClips = new();

            for (int s = 0; s < laidOut.Count; s++)
            {
                (SceneInput scene, double start, double end) = laidOut[s];
                Dictionary<string, object?> sceneRow = new()
                {
                    ["Name"] = Blank(scene.Name) ?? $"Scene {s + 1}", ["Order"] = s,
                    ["Start"] = Sec(start), ["End"] = Sec(end)
                };
                Guid sceneId;
                // A scene id is reused only if it belongs to a stored scene of this project and
                // has not already been claimed. A second scene naming the same id fails
                // keptScenes.Add and is inserted as a new row instead of overwriting the first.
                if (Guid.TryParse(scene.Id, out Guid knownScene) && storedScenes.Contains(knownScene) && keptScenes.Add(knownScene))
                {
                    sceneId = knownScene;
                    await Update("HWS_APP_VIDEO_STUDIO_SCENES", sceneId, sceneRow);
                }
                else
                {
                    sceneRow["Project"] = project.Id;
                    sceneId = await Insert("HWS_APP_VIDEO_STUDIO_SCENES", sceneRow, project.UserId);
                    keptScenes.Add(sceneId);
                }

                List<ClipInput> clips = scene.Clips ?? new();
                for (int c = 0; c < clips.Count; c++)
                {
                    ClipInput clip = clips[c];
                    Dictionary<string, object?> clipRow = new()
                    {
                        ["Scene"] = sceneId, ["Type"] = clip.Type.Trim(),
                        ["Name"] = Blank(clip.Name), ["Track"] = clip.Track ?? c, ["Order"] = c,
                        ["Start"] = Sec(clip.Start ?? 0), ["End"] = Sec(clip.End ?? (end - start)),
                        ["Props"] = clip.Props is { ValueKind: JsonValueKind.Object } props ? props.GetRawText() : null,
                        ["In"] = clip.In is { ValueKind: JsonValueKind.Object } fin ? fin.GetRawText() : null,
                        ["Out"] = clip.Out is { ValueKind: JsonValueKind.Object } fout ? fout.GetRawText() : null
                    };
                    // The same claim-once rule as for scenes. Because Scene is rewritten here, a
                    // stored clip submitted under a different scene moves to it while keeping its
                    // id.
                    if (Guid.TryParse(clip.Id, out Guid knownClip) && storedClips.Contains(knownClip) && keptClips.Add(knownClip))
                    {
                        await Update("HWS_APP_VIDEO_STUDIO_CLIPS", knownClip, clipRow);
                    }
                    else
                    {
                        clipRow["Project"] = project.Id;
                        keptClips.Add(await Insert("HWS_APP_VIDEO_STUDIO_CLIPS", clipRow, project.UserId));
                    }
                }
            }

            // Clips are deleted first. Voice lines pointing at a removed scene then have Scene
            // cleared before the scene rows go, so the lines survive with no scene.
            await DeleteRows("HWS_APP_VIDEO_STUDIO_CLIPS", storedClips.Where(id => !keptClips.Contains(id)));
            HashSet<Guid> removedScenes = storedScenes.Where(id => !keptScenes.Contains(id)).ToHashSet();
            foreach (Dictionary<string, object?> line in stored.Lines
                .Where(line => GuidOf(line, "Scene") is { } sceneId && removedScenes.Contains(sceneId)))
            {
                await Update("HWS_APP_VIDEO_STUDIO_VOICE_LINES", RowId(line), new()
                {
                    ["Scene"] = null
                });
            }
            await DeleteRows("HWS_APP_VIDEO_STUDIO_SCENES", removedScenes);

            // The project duration is the latest scene end, not the sum of scene lengths; with no
            // scenes it is 0.
            double duration = laidOut.Count == 0 ? 0 : laidOut.Max(laid => laid.End);
            // BumpVersion stores the new duration along with the version and returns the new
            // version number, which is echoed to the caller.
            int version = await BumpVersion(project, new() { ["Duration"] = Sec(duration) });
            // Reloaded after the writes so the response carries the stored ids, including those of
            // newly inserted rows.
            Timeline saved = await LoadTimeline(project.Id);
            return SuccessCodes.Get().VideoStudioApp().TIMELINE_SAVED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Version"] = version,
                ["Duration"] = Math.Round(duration, 3),
                ["Scenes"] = saved.Scenes.Select(scene => SceneView(scene, saved.ClipsOf(RowId(scene)))).ToList()
            }, null, "");
        });
    }

    /// <summary>
    /// Shapes a stored scene row for the response, defaulting a missing Order, Start or End to 0
    /// and nesting the scene's clips as ClipView results.
    /// </summary>
    private static Dictionary<string, object?> SceneView(
        Dictionary<string, object?> scene, IEnumerable<Dictionary<string, object?>> clips)
    {
        return new()
        {
            ["Id"] = RowId(scene),
            ["Name"] = Text(scene, "Name"),
            ["Order"] = Int(scene, "Order", 0),
            ["Start"] = Num(scene, "Start", 0),
            ["End"] = Num(scene, "End", 0),
            ["Clips"] = clips.Select(ClipView).ToList()
        };
    }

    /// <summary>
    /// Shapes a stored clip row for the response. Missing numbers become 0, while Props, In and Out
    /// go through VideoStudioJson.Get rather than being returned as stored text.
    /// </summary>
    private static Dictionary<string, object?> ClipView(Dictionary<string, object?> clip)
    {
        return new()
        {
            ["Id"] = RowId(clip),
            ["Type"] = Text(clip, "Type"),
            ["Name"] = Text(clip, "Name"),
            ["Track"] = Int(clip, "Track", 0),
            ["Start"] = Num(clip, "Start", 0),
            ["End"] = Num(clip, "End", 0),
            ["Props"] = VideoStudioJson.Get(clip, "Props"),
            ["In"] = VideoStudioJson.Get(clip, "In"),
            ["Out"] = VideoStudioJson.Get(clip, "Out")
        };
    }

    /// <summary>
    /// Builds the compiled snapshot the renderer walks for a render kind, with a url minted for
    /// each asset it references.
    /// </summary>
    public Task<APIResult> GetTimelineSnapshot(object? obj)
    {
        return Run("GetTimelineSnapshot", async () =>
        {
            // Unreadable input falls back to a default model; RequireProject then decides whether
            // its ProjectId is acceptable.
            GetTimelineSnapshotModel input = VideoStudioJson.Read<GetTimelineSnapshotModel>(obj)
                ?? new GetTimelineSnapshotModel();
            ProjectScope project = await RequireProject(input.ProjectId, false);
            string kind = NormalizeRenderKind(input.Kind);
            Snapshot built = await BuildSnapshot(project, kind, input.At);

            Dictionary<string, string?> urls = new();
            // The url map is keyed by the asset id's string form and allows null values, one entry
            // per asset key the built snapshot lists.
            foreach ((Guid assetId, string storageKey) in built.AssetKeys)
            {
                urls[assetId.ToString()] = await TryMintUrl(storageKey);
            }

            return SuccessCodes.Get().VideoStudioApp().SNAPSHOT_BUILT.GetAPIResult(new Dictionary<string, object?>
            {
                ["Snapshot"] = built.Document,
                ["Problems"] = built.Problems,
                ["VoicePending"] = built.VoicePending,
                ["AssetUrls"] = urls
            }, null, "");
        });
    }

    /// <summary>
    /// Checks that every running time inside a clip's Props (captions at, highlights at) falls
    /// between the clip's times. Times inside Props are seconds from the start of the video.
    /// </summary>
    private static void CheckPropTimes(string type, JsonElement props, double clipStart, double clipEnd,
        string where, List<string> problems)
    {
        // Reports a numeric field outside the clip window with a 0.001 allowance. For a clip from
        // 10 to 15, an at of 9.5 is reported but 9.9995 is not. Missing or non-numeric fields are
        // ignored.
        void Check(JsonElement holder, string field, string label)
        {
            if (TryProp(holder, field, out JsonElement value) && value.ValueKind == JsonValueKind.Number
                && (value.GetDouble() < clipStart - 0.001 || value.GetDouble() > clipEnd + 0.001))
            {
                problems.Add($"{where} ({type}): {label} is {value.GetDouble():0.###}, outside the clip "
                    + $"({clipStart:0.###} to {clipEnd:0.###}). Times inside Props are seconds from the "
                    + "start of the video");
            }
        }

        // Props that are not an object have nothing to check.
        if (props.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // Top-level time fields are checked by the names in TimelineSchema.PropTimes.
        foreach (string field in TimelineSchema.PropTimes)
        {
            Check(props, field, field);
        }
        if (TryProp(props, "items", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
        {
            // Entries of items that are not objects are skipped; only each item's at is checked.
            foreach (JsonElement item in items.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object))
            {
                Check(item, "at", "an item's at");
            }
        }
        if (TryProp(props, "screen", out JsonElement screen) && screen.ValueKind == JsonValueKind.Array)
        {
            // Each object in screen is checked for both at and revealAt against the same clip
            // window.
            foreach (JsonElement child in screen.EnumerateArray().Where(child => child.ValueKind == JsonValueKind.Object))
            {
                Check(child, "at", "a screen element's at");
                Check(child, "revealAt", "revealAt");
            }
        }
    }
}
