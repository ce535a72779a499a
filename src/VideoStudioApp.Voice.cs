/*
 * Manages a project's voice-over lines. SaveVoiceLines validates a whole batch, then updates,
 * inserts and deletes line rows. It keeps recordings whose hash of pronounced text and voice still
 * matches, synthesises pending lines inline within a time budget, and lays out lines without a set
 * start end to end. GenerateVoiceLine re-records one line on demand, and RunVoiceJob, guarded by
 * VoiceGate so runs do not overlap, finishes the lines left PENDING in active projects.
 * GenerateLine is the shared synthesis step: it stores a new audio asset, drops the old recording
 * and writes the hash that later saves compare against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.Speech;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Models;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.VideoStudio
{
    public partial class VideoStudioApp
    {
        /// <summary>
        /// Replaces the project's whole list of voice lines with input.Lines. The position in the
        /// list becomes each line's Order, and stored lines whose id is not named again are
        /// deleted. The response carries the bumped version, every line view and counts of lines
        /// generated, still pending and failed.
        /// </summary>
        public Task<APIResult> SaveVoiceLines(object? obj)
        {
            return Run("SaveVoiceLines", async () =>
            {
                // A body that does not read as the model is rejected before any lookup. A missing
                // Lines list is rejected separately, so an empty list is accepted and deletes
                // every stored line.
                SaveVoiceLinesModel input = VideoStudioJson.Read<SaveVoiceLinesModel>(obj) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "");
                ProjectScope project = await RequireProject(input.ProjectId);
                await RequireUnlocked(project);
                CheckVersion(project, input.Version, false);
                List<VoiceLineInput> lines = input.Lines ?? throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, nameof(input.Lines));

                /* Validate the whole batch before the first write. */
                Timeline timeline = await LoadTimeline(project.Id);
                // Scene ids and stored lines are indexed once, so each input line's scene and id
                // can be checked without further queries.
                HashSet<Guid> scenes = timeline.Scenes.Select(RowId).ToHashSet();
                Dictionary<Guid, Dictionary<string, object?>> storedLines = timeline.Lines.ToDictionary(RowId);
                string? projectVoice = await ProjectVoice(project);
                // spoken maps display text to the text the voice reads. Hashes are taken over that
                // form, so a pronunciation change also makes existing recordings stale.
                Func<string, string> spoken = await ProjectPronouncer(project.Row);
                for (int i = 0; i < lines.Count; i++)
                {
                    string text = lines[i].Text?.Trim() ?? "";
                    // Text is trimmed before the length check; empty text or text longer than
                    // VoiceRules.MaxTextLength is rejected.
                    if (text.Length is 0 or > VoiceRules.MaxTextLength)
                    {
                        throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{nameof(input.Lines)}[{i}].{nameof(VoiceLineInput.Text)}: 1 to {VoiceRules.MaxTextLength} characters");
                    }
                    // A null AudioAssetId keeps whatever the stored line had, while an empty
                    // string drops the asset link, so only null lets an existing asset line skip
                    // the voice check, and only on the id's first mention, as the write below.
                    bool usesAsset = !string.IsNullOrEmpty(lines[i].AudioAssetId) || (lines[i].AudioAssetId is null
                        && Guid.TryParse(lines[i].Id, out Guid knownId) && storedLines.TryGetValue(knownId, out Dictionary<string, object?>? knownRow) && IsAssetLine(knownRow)
                        && lines.FindIndex(other => Guid.TryParse(other.Id, out Guid otherId) && otherId == knownId) == i);
                    // A non-empty asset id must resolve through LineAudioAsset, so an unparsable,
                    // foreign, non-audio or zero-length asset fails here. This is what lets the
                    // write pass call Guid.Parse on it without a guard.
                    if (!string.IsNullOrEmpty(lines[i].AudioAssetId) && await LineAudioAsset(project, lines[i].AudioAssetId!) is null)
                    {
                        throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{nameof(input.Lines)}[{i}].{nameof(VoiceLineInput.AudioAssetId)}: an audio asset of this project or its brand kit, of known length");
                    }
                    // A line needs its own voice or a project voice unless its audio comes from an
                    // asset. The write pass relies on this when it uses projectVoice! for lines
                    // with neither.
                    if (!usesAsset && Blank(lines[i].Voice) is null && projectVoice is null)
                    {
                        throw Fail(ErrorCodes.Get().VideoStudioApp().VOICE_REQUIRED, $"{nameof(input.Lines)}[{i}]");
                    }
                    // A blank SceneId means no scene; anything else must parse and name a scene of
                    // the loaded timeline.
                    if (!string.IsNullOrWhiteSpace(lines[i].SceneId) && (!Guid.TryParse(lines[i].SceneId, out Guid parsedScene) || !scenes.Contains(parsedScene)))
                    {
                        throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{nameof(input.Lines)}[{i}].{nameof(VoiceLineInput.SceneId)}");
                    }
                    // Only a negative explicit start is rejected; a null Start is placed later by
                    // the cursor.
                    if (lines[i].Start is double start && start < 0)
                    {
                        throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{nameof(input.Lines)}[{i}].{nameof(VoiceLineInput.Start)}");
                    }
                }

                /* Write the lines: unchanged text and voice keep the recording. */
                var kept = new HashSet<Guid>();
                // order records each written row id, in input order, with whether its Start was
                // left open; the generation and layout passes below walk it.
                var order = new List<(Guid Id, bool Auto)>();
                // cursor is the provisional start for the next line without a start: the previous
                // start plus its duration plus VoiceRules.DefaultGap.
                double cursor = 0;
                for (int i = 0; i < lines.Count; i++)
                {
                    VoiceLineInput line = lines[i];
                    // Text cannot be null here, because the validation pass already rejected
                    // missing or empty text.
                    string text = line.Text.Trim();
                    string? voice = Blank(line.Voice);
                    // A stored row is matched only on the first mention of its id, because
                    // kept.Add fails for a repeated id. A duplicate, or an id with no stored row,
                    // becomes a new insert.
                    Dictionary<string, object?>? existing = Guid.TryParse(line.Id, out Guid lineId) && storedLines.TryGetValue(lineId, out Dictionary<string, object?>? storedLine) && kept.Add(lineId) ? storedLine : null;
                    /* Timing first: a line dubbed from an asset takes that asset's length without waiting on synthesis; an asset line
                     * the caller did not name an asset for again keeps its own asset. */
                    Guid? sourceAsset = !string.IsNullOrEmpty(line.AudioAssetId) ? Guid.Parse(line.AudioAssetId!)
                        : line.AudioAssetId is null && existing is not null && IsAssetLine(existing) ? GuidOf(existing, nameof(VoiceLineColumn.AudioAsset))
                        : null;
                    // Asset lines hash the trimmed display text with AssetVoice. Spoken lines hash
                    // the pronounced text with the line voice, or else the project voice, the same
                    // form GenerateLine writes to AudioHash.
                    string hash = sourceAsset is not null ? VoiceHash(text, AssetVoice) : VoiceHash(spoken(text), voice ?? projectVoice!);
                    // A spoken line keeps its recording and stays READY only when the stored row
                    // has an audio asset whose AudioHash equals the new hash. Changing the text,
                    // the effective voice or the pronunciation sends it back to PENDING.
                    bool usesAsset = sourceAsset is not null || (existing is not null && GuidOf(existing, nameof(VoiceLineColumn.AudioAsset)) is not null && Text(existing, nameof(VoiceLineColumn.AudioHash)) == hash);
                    // A library asset of 4.2 s gives a duration of 4.2, and a reused recording
                    // keeps its stored duration. A pending line counts as 0 until it is generated,
                    // which is why the layout pass runs again after synthesis.
                    double duration = sourceAsset is Guid library
                        ? Num(await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", library), nameof(MediaAssetColumn.DurationSeconds), 0)
                        : usesAsset ? Num(existing, nameof(VoiceLineColumn.Duration), 0) : 0;
                    double start = line.Start ?? cursor;
                    // With gap g, two lines of 3 s and 2 s that both have no start begin at 0 and
                    // 3 + g, and the cursor moves on to 5 + 2g.
                    cursor = start + duration + VoiceRules.DefaultGap;

                    // Every save clears Error and sets Status from usesAsset. AudioAsset and
                    // AudioHash are written only for asset-sourced lines, so a spoken line keeps
                    // its stored asset reference until GenerateLine replaces it.
                    var data = new Dictionary<string, object?>
                    {
                        [nameof(VoiceLineColumn.Scene)] = Guid.TryParse(line.SceneId, out Guid parsedScene) ? parsedScene : null,
                        [nameof(VoiceLineColumn.Order)] = i,
                        [nameof(VoiceLineColumn.Text)] = text,
                        [nameof(VoiceLineColumn.Voice)] = voice,
                        [nameof(VoiceLineColumn.Start)] = Sec(start),
                        [nameof(VoiceLineColumn.Duration)] = Sec(duration),
                        [nameof(VoiceLineColumn.TextHash)] = hash,
                        [nameof(VoiceLineColumn.Status)] = usesAsset ? "READY" : "PENDING",
                        [nameof(VoiceLineColumn.Error)] = null,
                        [nameof(VoiceLineColumn.AudioFromAsset)] = sourceAsset is not null
                    };
                    if (sourceAsset is not null)
                    {
                        data[nameof(VoiceLineColumn.AudioAsset)] = sourceAsset;
                        data[nameof(VoiceLineColumn.AudioHash)] = hash;
                    }
                    if (existing is not null)
                    {
                        // When the line switches to a different library asset, DeleteVoiceAudio is
                        // called on the stored row before it is updated to point elsewhere.
                        if (sourceAsset is not null && GuidOf(existing, nameof(VoiceLineColumn.AudioAsset)) != sourceAsset)
                        {
                            await DeleteVoiceAudio(existing);
                        }
                        await Update("HWS_APP_VIDEO_STUDIO_VOICE_LINES", lineId, data);
                        order.Add((lineId, line.Start is null));
                    }
                    else
                    {
                        // The project reference is set only on insert, with the project's user as
                        // owner. Insert returns the id used by the later passes.
                        data[nameof(VoiceLineColumn.Project)] = project.Id;
                        order.Add((await Insert("HWS_APP_VIDEO_STUDIO_VOICE_LINES", data, project.UserId), line.Start is null));
                    }
                }
                /* Lines the caller did not name again are removed, with their recordings. */
                foreach (Guid id in storedLines.Keys.Where(id => !kept.Contains(id)))
                {
                    // Audio is handled for each removed row before the rows are deleted, while
                    // storedLines still holds their asset references.
                    await DeleteVoiceAudio(storedLines[id]);
                }
                await DeleteRows("HWS_APP_VIDEO_STUDIO_VOICE_LINES", storedLines.Keys.Where(id => !kept.Contains(id)));

                /* Pending lines are synthesised inline within a fixed wall budget; whatever is left stays pending for the job worker. */
                int generated = 0;
                // A null Generate counts as yes; only an explicit false skips inline synthesis.
                if (input.Generate != false)
                {
                    var clock = Stopwatch.StartNew();
                    foreach ((Guid id, _) in order)
                    {
                        // The budget is checked before each line, so the last line started may run
                        // past VoiceRules.InlineBudget. Lines not reached stay PENDING.
                        if (clock.Elapsed > VoiceRules.InlineBudget)
                        {
                            break;
                        }
                        // The row is read again because the write pass holds only the values it
                        // sent. Only PENDING rows are synthesised, and a failure is recorded as
                        // FAILED by TryGenerateLine without stopping the loop.
                        Dictionary<string, object?> stored = await FindRow("HWS_APP_VIDEO_STUDIO_VOICE_LINES", id);
                        if (Text(stored, nameof(VoiceLineColumn.Status)) == "PENDING" && await TryGenerateLine(project, stored, projectVoice))
                        {
                            generated++;
                        }
                    }
                }

                /* Lines whose start the caller left open are laid end to end after the line before them. */
                cursor = 0;
                var views = new List<Dictionary<string, object?>>();
                foreach ((Guid id, bool auto) in order)
                {
                    Dictionary<string, object?> stored = await FindRow("HWS_APP_VIDEO_STUDIO_VOICE_LINES", id);
                    // Only lines without a set start are moved, and only when they are off by more
                    // than half a millisecond, so smaller differences cause no write. Explicit
                    // starts are kept as given, even when they overlap.
                    if (auto && Math.Abs(Num(stored, nameof(VoiceLineColumn.Start), 0) - cursor) > 0.0005)
                    {
                        await Update("HWS_APP_VIDEO_STUDIO_VOICE_LINES", id, new Dictionary<string, object?> { [nameof(VoiceLineColumn.Start)] = Sec(cursor) });
                        stored[nameof(VoiceLineColumn.Start)] = Sec(cursor);
                    }
                    // The cursor follows every line, anchored or not, so a line without a start
                    // that comes after an explicit one begins after that line's end plus the gap.
                    cursor = Num(stored, nameof(VoiceLineColumn.Start), 0) + Num(stored, nameof(VoiceLineColumn.Duration), 0) + VoiceRules.DefaultGap;
                    views.Add(await VoiceLineView(stored));
                }

                // The version is bumped once per save, after all rows are written, and the counts
                // are taken from the final views.
                int version = await BumpVersion(project);
                return SuccessCodes.Get().VideoStudioApp().VOICE_LINES_SAVED.GetAPIResult(new Dictionary<string, object?>
                {
                    [nameof(ProjectRecord.Version)] = version,
                    [nameof(TimelineView.Lines)] = views,
                    ["Generated"] = generated,
                    ["Pending"] = views.Count(view => view["Status"] as string == "PENDING"),
                    ["Failed"] = views.Count(view => view["Status"] as string == "FAILED")
                });
            });
        }

        /// <summary>
        /// Records one line on request. Asset lines are returned unchanged. A spoken line is
        /// synthesised when it is not READY with an audio asset whose AudioHash matches its current
        /// pronounced text and voice, or whenever Force is true. A synthesis error reaches the
        /// caller here, whereas the save and job paths mark the line FAILED.
        /// </summary>
        public Task<APIResult> GenerateVoiceLine(object? obj)
        {
            return Run("GenerateVoiceLine", async () =>
            {
                GenerateVoiceLineModel input = VideoStudioJson.Read<GenerateVoiceLineModel>(obj) ?? new GenerateVoiceLineModel();
                ProjectScope project = await RequireProject(input.ProjectId);
                await RequireUnlocked(project);
                Guid lineId = ParseId(input.LineId, nameof(input.LineId));
                // The line is looked up by id within the project, so an id from another project is
                // reported as NOT_FOUND.
                List<Dictionary<string, object?>> rows = await Query("HWS_APP_VIDEO_STUDIO_VOICE_LINES", [Eq("Id", lineId), InProject(project)]);
                Dictionary<string, object?> line = rows.FirstOrDefault() ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.LineId));
                if (IsAssetLine(line))
                {
                    return SuccessCodes.Get().VideoStudioApp().VOICE_LINE_GENERATED.GetAPIResult(await VoiceLineView(line));
                }
                string? projectVoice = await ProjectVoice(project);
                // The hash is rebuilt the same way GenerateLine writes it, with an empty voice
                // when neither the line nor the project has one. A mismatch leads to GenerateLine,
                // which raises VOICE_REQUIRED when no voice is found.
                if (!(Text(line, nameof(VoiceLineColumn.Status)) == "READY" && GuidOf(line, nameof(VoiceLineColumn.AudioAsset)) is not null
                      && Text(line, nameof(VoiceLineColumn.AudioHash)) == VoiceHash((await ProjectPronouncer(project.Row)).Invoke(Text(line, nameof(VoiceLineColumn.Text)) ?? ""), Text(line, nameof(VoiceLineColumn.Voice)) ?? projectVoice ?? "")) || input.Force == true)
                {
                    await GenerateLine(project, line, projectVoice);
                    // The project is loaded again through SystemProject before the version bump,
                    // rather than reusing the row read before synthesis.
                    project = await SystemProject(project.Id);
                    await BumpVersion(project);
                }
                // The row is read again so the response shows the new asset, duration and status.
                return SuccessCodes.Get().VideoStudioApp().VOICE_LINE_GENERATED.GetAPIResult(await VoiceLineView(await FindRow("HWS_APP_VIDEO_STUDIO_VOICE_LINES", lineId)));
            });
        }

        /* ------------------------------------------------------------------ */
        /*  Voice                                                              */
        /* ------------------------------------------------------------------ */

        private async Task<string?> CheckedVoice(string? value, string? stored)
        {
            string? voice = Blank(value);
            if (voice is null || string.Equals(voice, stored, StringComparison.OrdinalIgnoreCase))
            {
                return voice; // unchanged: nothing to verify
            }
            // A changed voice is checked by Id, ignoring case, against the speech provider's voice
            // list. If the list cannot be read, is not an array or is empty, or the call throws,
            // the voice is accepted. Only a readable list that lacks the voice raises
            // VOICE_NOT_AVAILABLE.
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest { Action = Actions.Get().Provider().Speech().ListVoices, Data = new SpeechVoicesRequestModel() });
                JsonElement list = VideoStudioJson.ToElement(result.Data);
                if (!result.Success || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
                {
                    return voice;
                }
                foreach (JsonElement voiceElement in list.EnumerateArray())
                {
                    if (voiceElement.ValueKind == JsonValueKind.Object && TryProp(voiceElement, "Id", out JsonElement id)
                        && string.Equals(id.ToString(), voice, StringComparison.OrdinalIgnoreCase))
                    {
                        return voice;
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning("[VideoStudio] Checking voice {Voice} failed: {Message}", voice, Scrub(exception.Message));
                return voice;
            }
            throw Fail(ErrorCodes.Get().VideoStudioApp().VOICE_NOT_AVAILABLE, voice);
        }

        /// <summary>The brand kit's default voice when recorded lines without their own voice still depend on it, else none.</summary>
        private async Task<string?> VoiceToKeep(ProjectScope project)
        {
            // A brand kit voice is considered only when the project has no voice of its own.
            Guid? kit = Text(project.Row, nameof(ProjectColumn.Voice)) is null ? GuidOf(project.Row, nameof(ProjectColumn.BrandKit)) : null;
            Dictionary<string, object?>? brandKit = kit is Guid kitId ? await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", kitId) : null;
            string? voice = brandKit is null ? null : Text(brandKit, nameof(BrandKitColumn.DefaultVoice));
            if (voice is null)
            {
                return null;
            }
            List<Dictionary<string, object?>> lines = await Query("HWS_APP_VIDEO_STUDIO_VOICE_LINES", [InProject(project)]);
            // Qualifying lines have no voice of their own, are not asset lines and already hold an
            // audio asset, that is, recordings made with the kit default.
            return lines.Any(line => Text(line, nameof(VoiceLineColumn.Voice)) is null && !IsAssetLine(line) && GuidOf(line, nameof(VoiceLineColumn.AudioAsset)) is not null) ? voice : null;
        }
        public Task<APIResult> ListVoices(object? obj)
        {
            return Run("ListVoices", async () =>
            {
                // Only a signed-in user is required, not a project. The optional Language filter
                // passes through Blank before reaching the speech provider, and a provider failure
                // becomes the error built by SpeechError.
                await RequireUser();
                ListVoicesModel input = VideoStudioJson.Read<ListVoicesModel>(obj) ?? new ListVoicesModel();
                APIResult result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Actions.Get().Provider().Speech().ListVoices,
                    Data = new SpeechVoicesRequestModel { Language = Blank(input.Language) }
                });
                if (!result.Success)
                {
                    throw SpeechError(result);
                }
                // A null or absent provider payload returns an empty list.
                return SuccessCodes.Get().VideoStudioApp().VOICES_LOADED.GetAPIResult(VideoStudioJson.ToClr(VideoStudioJson.ToElement(result.Data)) ?? new List<object>());
            });
        }

        /* ------------------------------------------------------------------ */
        /*  Job worker                                                         */
        /* ------------------------------------------------------------------ */

        public Task<APIResult> RunVoiceJob(object? obj)
        {
            return Run("RunVoiceJob", async () =>
            {
                // VoiceGate.Wait(0) does not block: if another run holds the gate, this call
                // returns Skipped at once. The finally below releases the gate only for the run
                // that took it.
                if (!VoiceGate.Wait(0))
                {
                    return SuccessCodes.Get().VideoStudioApp().JOB_RUN_COMPLETED.GetAPIResult(new Dictionary<string, object?> { ["Skipped"] = true });
                }
                try
                {
                    int generated = 0, failed = 0;
                    foreach (ProjectScope project in await ActiveProjects())
                    {
                        // Pending lines are processed in their saved Order; projects with none are
                        // skipped without a version bump.
                        List<Dictionary<string, object?>> pending = (await Query("HWS_APP_VIDEO_STUDIO_VOICE_LINES", [InProject(project), Eq(nameof(VoiceLineColumn.Status), "PENDING")])).OrderBy(line => Int(line, nameof(VoiceLineColumn.Order), 0)).ToList();
                        if (pending.Count == 0)
                        {
                            continue;
                        }
                        // The project voice is resolved once per project and shared by all of its
                        // lines.
                        string? projectVoice = await ProjectVoice(project);
                        foreach (Dictionary<string, object?> line in pending)
                        {
                            // TryGenerateLine contains each line, so one failure marks only that
                            // line FAILED and the loop goes on. Unlike the inline pass, there is
                            // no time budget here.
                            if (await TryGenerateLine(project, line, projectVoice))
                            {
                                generated++;
                            }
                            else
                            {
                                failed++;
                            }
                        }
                        // The version is bumped once for each project that had pending lines, even
                        // when all of them failed, on a freshly loaded project.
                        ProjectScope refreshed = await SystemProject(project.Id);
                        await BumpVersion(refreshed);
                    }
                    return SuccessCodes.Get().VideoStudioApp().JOB_RUN_COMPLETED.GetAPIResult(new Dictionary<string, object?>
                    {
                        ["Generated"] = generated,
                        ["Failed"] = failed
                    });
                }
                finally
                {
                    VoiceGate.Release();
                }
            });
        }

        /* ------------------------------------------------------------------ */
        /*  Internals                                                          */
        /* ------------------------------------------------------------------ */

        private async Task<Dictionary<string, object?>> VoiceLineView(Dictionary<string, object?> line)
        {
            // Builds the client view of a stored row. A missing Status reads as PENDING, and
            // AudioUrl is resolved only for READY lines, so a pending line that still references
            // an older recording exposes no URL.
            return new Dictionary<string, object?>
            {
                ["Id"] = RowId(line),
                ["SceneId"] = GuidOf(line, nameof(VoiceLineColumn.Scene)),
                ["Order"] = Int(line, nameof(VoiceLineColumn.Order), 0),
                ["Text"] = Text(line, nameof(VoiceLineColumn.Text)),
                ["Voice"] = Text(line, nameof(VoiceLineColumn.Voice)),
                ["Start"] = Num(line, nameof(VoiceLineColumn.Start), 0),
                ["Duration"] = Num(line, nameof(VoiceLineColumn.Duration), 0),
                ["Status"] = Text(line, nameof(VoiceLineColumn.Status)) ?? "PENDING",
                ["Error"] = Text(line, nameof(VoiceLineColumn.Error)),
                ["AudioAssetId"] = GuidOf(line, nameof(VoiceLineColumn.AudioAsset)),
                ["AudioFromAsset"] = IsAssetLine(line),
                ["AudioUrl"] = Text(line, nameof(VoiceLineColumn.Status)) == "READY" ? await AssetUrl(GuidOf(line, nameof(VoiceLineColumn.AudioAsset))) : null
            };
        }

        /// <summary>The project voice, falling back to its brand kit's default — else none.</summary>
        private async Task<string?> ProjectVoice(ProjectScope project)
        {
            // The project's own voice wins even when the brand kit has a default. A project with
            // no voice and no kit, or whose kit row is not found, gets null.
            string? voice = Text(project.Row, nameof(ProjectColumn.Voice));
            if (voice is null)
            {
                Guid? kit = GuidOf(project.Row, nameof(ProjectColumn.BrandKit));
                Dictionary<string, object?>? brandKit = kit is Guid kitId ? await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", kitId) : null;
                voice = brandKit is null ? null : Text(brandKit, nameof(BrandKitColumn.DefaultVoice));
            }
            return voice;
        }

        /// <summary>True when the line's audio is another asset rather than a recording of its own.</summary>
        private static bool IsAssetLine(Dictionary<string, object?> line) => VideoStudioJson.ToBool(VideoStudioJson.Get(line, nameof(VoiceLineColumn.AudioFromAsset)), false);

        /// <summary>The audio asset a caller may dub from: one of this project's own or its brand kit's library, with known length.</summary>
        private async Task<Dictionary<string, object?>?> LineAudioAsset(ProjectScope project, string assetId)
        {
            // An id that does not parse as a Guid gives null without a lookup. The asset must also
            // be of Kind AUDIO with a positive length, so a zero or missing duration rejects it.
            Dictionary<string, object?>? asset = Guid.TryParse(assetId, out Guid parsed) ? await ProjectAsset(project, parsed) : null;
            return asset is not null && Text(asset, nameof(MediaAssetColumn.Kind)) == "AUDIO" && Num(asset, nameof(MediaAssetColumn.DurationSeconds), 0) > 0 ? asset : null;
        }

        /// <summary>
        /// Hashes the trimmed voice, a newline and the trimmed text as UTF-8 with SHA-256, then
        /// keeps the first 32 of the 64 lowercase hex characters. Surrounding whitespace therefore
        /// never changes the hash.
        /// </summary>
        private static string VoiceHash(string text, string voice)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(voice.Trim() + "\n" + text.Trim()))).ToLowerInvariant()[..32];
        }

        /// <summary>One line, logged and contained: <c>true</c> when it ended ready.</summary>
        private async Task<bool> TryGenerateLine(ProjectScope project, Dictionary<string, object?> line, string? projectVoice)
        {
            // Any exception, including VOICE_REQUIRED from GenerateLine, turns into FAILED with
            // the reason from FailureReason. The row is updated by id, so the caller's dictionary
            // still shows the old status.
            try
            {
                await GenerateLine(project, line, projectVoice);
                return true;
            }
            catch (Exception exception)
            {
                string reason = FailureReason(exception);
                _logger.LogWarning("[VideoStudio] Voice line {Line} failed: {Reason}", RowId(line), reason);
                await Update("HWS_APP_VIDEO_STUDIO_VOICE_LINES", RowId(line), new Dictionary<string, object?> { [nameof(VoiceLineColumn.Status)] = "FAILED", [nameof(VoiceLineColumn.Error)] = reason });
                return false;
            }
        }

        /// <summary>Synthesises one line into a new audio asset that replaces any previous one.</summary>
        private async Task GenerateLine(ProjectScope project, Dictionary<string, object?> line, string? projectVoice)
        {
            string text = Text(line, nameof(VoiceLineColumn.Text)) ?? "";
            // The line voice wins over the project voice; with neither, VOICE_REQUIRED is raised
            // before any synthesis.
            string voice = Text(line, nameof(VoiceLineColumn.Voice)) ?? projectVoice ?? throw Fail(ErrorCodes.Get().VideoStudioApp().VOICE_REQUIRED, RowId(line).ToString());
            string said = (await ProjectPronouncer(project.Row)).Invoke(text); // what the voice reads
            SpeechAudio audio = await Synthesize(said, voice);
            // The new asset is stored before the previous recording is removed, so a synthesis or
            // storage error leaves the old audio in place. Its file name joins the line id without
            // dashes and the lowercased audio format.
            Guid assetId = await InsertAsset(project.Id, null, new AssetInfo
            {
                Kind = "AUDIO",
                Format = audio.Format,
                MimeType = audio.MimeType,
                DurationSeconds = audio.Duration
            }, audio.Bytes, "VOICE", $"voice-{RowId(line):N}.{audio.Format.ToLowerInvariant()}", null, project.UserId);
            await DeleteVoiceAudio(line); // the previous recording goes
            // AudioHash and TextHash get the same hash of pronounced text and voice.
            // SaveVoiceLines and GenerateVoiceLine recompute that hash to decide whether this
            // recording is still current, and the synthesised duration replaces the 0 used while
            // the line was pending.
            string hash = VoiceHash(said, voice);
            await Update("HWS_APP_VIDEO_STUDIO_VOICE_LINES", RowId(line), new Dictionary<string, object?>
            {
                [nameof(VoiceLineColumn.AudioAsset)] = assetId,
                [nameof(VoiceLineColumn.AudioHash)] = hash,
                [nameof(VoiceLineColumn.TextHash)] = hash,
                [nameof(VoiceLineColumn.Duration)] = Sec(audio.Duration),
                [nameof(VoiceLineColumn.Status)] = "READY",
                [nameof(VoiceLineColumn.Error)] = null
            });
        }

    }
}
