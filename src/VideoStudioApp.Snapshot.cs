/*
 * Compiles a project's stored rows into one render document, collecting validation messages in a
 * list instead of stopping at the first one. Clips are read scene by scene. Their times become
 * absolute by adding the scene start. Every asset they name, plus font and music assets and voice
 * lines whose audio is current, goes into a shared referenced set. The brand kit, background,
 * canvas and output settings are added next. Only referenced assets that have a row and an object
 * key appear in the asset map and in AssetKeys, and the caller gets back the document, the
 * problems, the pending voice count and those keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.FileSystem;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static Dorravel.Workspace.App.VideoStudio.Constants.TimelineSchema;
using Row = System.Collections.Generic.Dictionary<string, object>;
using static Dorravel.Workspace.App.VideoStudio.Constants.VideoFormats;

namespace Dorravel.Workspace.App.VideoStudio
{
    public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
    {
        /// <summary>
        /// Compiles a project into a timeline document, everything resolved with absolute
        /// times, asset ids instead of view URLs. It does not persist anything: the validator
        /// reports which voice lines still need generated speech, and a voiced line joins the
        /// graph only when its hash is current — a line edited after its speech counts as
        /// pending until the speech is regenerated. The document is what the renderer consumes.
        /// </summary>
        private async Task<Snapshot> BuildSnapshot(ProjectScope project, string kind, double? stillAt)
        {
            var problems = new List<string>();
            var assets = await UsableAssets(project);
            // Project asset rows keyed by id; they decide whether a voice line's audio asset still
            // exists and which referenced ids get an entry in the document.
            Dictionary<Guid, Row> assetRows =
                (await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("Project", project.Id)], null)).ToDictionary(RowId);

            Row? brandKitRow = null;
            Guid? brand = GuidOf(project.Row, "BrandKit");
            if (brand is Guid brandId)
                brandKitRow = await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", brandId);

            if (brandKitRow != null)
            {
                // Brand kit assets are merged into the same map, so a brand kit row replaces a
                // project row with the same id.
                foreach (var row in await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("BrandKit", RowId(brandKitRow))], null))
                {
                    assetRows[RowId(row)] = row;
                }
            }

            // Every asset id the document needs ends up here; ids left out of this set are never
            // written to the assets section or AssetKeys.
            var referenced = new HashSet<Guid>();
            // Set when any clip has type "logo", and checked against the brand section once that
            // has been built.
            bool usesLogo = false;
            Timeline timeline = await LoadTimeline(project.Id);
            var scenes = new List<Row>();

            foreach (var scene in timeline.Scenes)
            {
                double sceneStart = Num(scene, "Start", 0);

                var elements = new List<Row>();
                foreach (var clip in timeline.ClipsOf(RowId(scene)))
                {
                    string clipId = RowId(clip).ToString();
                    string clipType = Text(clip, "Type") ?? "";

                    var props = VideoStudioJson.ToElement(VideoStudioJson.Get(clip, "Props"));
                    var inAnimation = VideoStudioJson.ToElement(VideoStudioJson.Get(clip, "In"));
                    var outAnimation = VideoStudioJson.ToElement(VideoStudioJson.Get(clip, "Out"));

                    // The final false argument goes to ValidateElement as is; problems are
                    // appended to the shared list rather than thrown.
                    ValidateElement(clipType, props, inAnimation, outAnimation, clipId, assets, problems, false);
                    CollectAssetIds(props, referenced);

                    if (props.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in props.EnumerateObject())
                        {
                            // Font fields may hold "asset:" followed by a Guid. Such an id is
                            // referenced only when the usable asset map lists it as FONT; any
                            // other value is skipped here.
                            if (!IsFontField(prop.Name))
                                continue;

                            if (prop.Value.ValueKind != JsonValueKind.String)
                                continue;

                            string value = prop.Value.GetString() ?? "";
                            if (!value.StartsWith("asset:", StringComparison.Ordinal))
                                continue;

                            if (Guid.TryParse(value["asset:".Length..], out Guid fontId) &&
                                assets.GetValueOrDefault(fontId) == "FONT")
                                referenced.Add(fontId);
                        }
                    }

                    usesLogo |= clipType == "logo";

                    // Clip times are stored relative to their scene. For example, a scene starting
                    // at 10 with a clip from 2 to 5 gives an absolute span of 12 to 15.
                    double absStart = sceneStart + Num(clip, "Start", 0);
                    double absEnd = sceneStart + Num(clip, "End", 0);

                    CheckPropTimes(clipType, props, absStart, absEnd, clipId, problems);

                    // A non-object Props value, for example when it is missing, yields an empty
                    // element, so only the fixed keys below are set.
                    var element = props.ValueKind == JsonValueKind.Object
                        ? (Row)VideoStudioJson.ToClr(props)
                        : new Row();

                    // These keys are written after the props are copied, so they override any
                    // props of the same names.
                    element["id"] = clipId;
                    element["type"] = clipType;
                    element["track"] = Int(clip, "Track", 0);
                    element["start"] = Sec(absStart);
                    element["end"] = Sec(absEnd);

                    // Only the in animation gets the clip's absolute start as its third argument.
                    // A null result removes the key, which also drops any "in" or "out" the props
                    // themselves carried.
                    element["in"] = AbsoluteAnimation(inAnimation, sceneStart, absStart);
                    var absoluteOut = AbsoluteAnimation(outAnimation, sceneStart, null);
                    if (absoluteOut != null)
                        element["out"] = absoluteOut;
                    else
                        element.Remove("out");

                    if (element["in"] == null)
                        element.Remove("in");

                    elements.Add(element);
                }

                scenes.Add(new Row
                {
                    ["id"] = RowId(scene).ToString(),
                    ["name"] = Text(scene, "Name"),
                    ["start"] = Sec(sceneStart),
                    ["end"] = Sec(Num(scene, "End", 0)),
                    ["elements"] = elements
                });
            }

            string? projectVoice = Text(project.Row, "Voice");
            string? brandVoice = brandKitRow == null ? null : Text(brandKitRow, "DefaultVoice");
            string? fallbackVoice = projectVoice ?? brandVoice;

            int voicePending = 0;
            var voice = new List<Row>();
            Func<string, string> pronounce = await ProjectPronouncer(project.Row);
            // A still renders no audio. Its voice list is empty, voicePending stays 0 and no voice
            // assets are referenced.
            bool still = kind == "STILL";
            var voiceLines = still ? new List<Row>() : timeline.Lines;

            foreach (var line in voiceLines)
            {
                string lineId = RowId(line).ToString();
                // The voice falls back from the line to the project, then to the brand kit
                // default; lines backed by an asset need none.
                string? lineVoice = Text(line, "Voice") ?? fallbackVoice;
                bool isAssetVoice = IsAssetLine(line);

                if (lineVoice == null && !isAssetVoice)
                    problems.Add($"voice line {lineId}: no voice set on the line, the project or its brand kit");

                // Pronunciation rewriting applies only to lines sent to speech; asset lines keep
                // their raw text.
                string spoken = isAssetVoice ? Text(line, "Text") ?? "" : pronounce(Text(line, "Text") ?? "");
                // The hash covers the spoken text and the voice, so editing the text, the
                // project's pronunciation or the voice all make the stored AudioHash stale.
                string hash = VoiceHash(spoken, isAssetVoice ? AssetVoice : lineVoice ?? "");

                Guid? audioAsset = GuidOf(line, "AudioAsset");
                // Audio counts as current only if the line names an asset, its stored hash equals
                // the new one, and that asset still has a row in the project or brand kit.
                bool rendered = audioAsset.HasValue
                    && Text(line, "AudioHash") == hash
                    && assetRows.ContainsKey(audioAsset.Value);

                if (!rendered)
                    voicePending++;
                else
                    referenced.Add(audioAsset!.Value);

                // Pending lines are still emitted, with a null assetId, so the renderer sees every
                // line and its timing.
                voice.Add(new Row
                {
                    ["lineId"] = lineId,
                    ["assetId"] = rendered ? audioAsset.ToString() : null,
                    ["start"] = Sec(Num(line, "Start", 0)),
                    ["duration"] = Sec(Num(line, "Duration", 0)),
                    ["text"] = Text(line, "Text"),
                    ["spoken"] = spoken,
                    ["voice"] = lineVoice,
                    ["textHash"] = hash,
                });
            }

            var music = VideoStudioJson.Get(project.Row, "Music");
            var musicElement = VideoStudioJson.ToElement(music);
            if (musicElement.ValueKind == JsonValueKind.Object)
            {
                // Each music number is checked against its range: duckDb at most 0, and duckAttack
                // and duckRelease between 0 and 10.
                CheckMusicNumber(musicElement, "volumeDb", double.MinValue, double.MaxValue, problems);
                CheckMusicNumber(musicElement, "duckDb", double.MinValue, 0, problems);
                CheckMusicNumber(musicElement, "duckAttack", 0, 10, problems);
                CheckMusicNumber(musicElement, "duckRelease", 0, 10, problems);

                string? preset = VideoStudioJson.Prop(musicElement, "preset");
                if (preset != null && !MusicPresets.Contains(preset))
                    problems.Add($"music: unknown preset '{preset}'");

                string? assetId = VideoStudioJson.Prop(musicElement, "assetId");
                // An unparsable id, or one not listed as AUDIO among the usable assets, is
                // reported; a still never references the music asset.
                if (assetId != null)
                {
                    if (!Guid.TryParse(assetId, out Guid id) || assets.GetValueOrDefault(id) != "AUDIO")
                        problems.Add($"music: asset {assetId} is not an audio file of this project");
                    else if (!still)
                        referenced.Add(id);
                }
            }

            // Without a stored background, the gradient preset is used, and that default row is
            // what the document carries.
            var background = VideoStudioJson.Get(project.Row, "Background") ?? new Row { ["preset"] = "gradient" };
            string? backgroundPreset = VideoStudioJson.Prop(VideoStudioJson.ToElement(background), "preset");

            if (backgroundPreset != null && !BackgroundPresets.Contains(backgroundPreset))
                problems.Add($"background: unknown preset '{backgroundPreset}'");

            // BrandSection receives the shared referenced set and problem list along with the
            // brand kit row, which may be null.
            var brandSection = BrandSection(brandKitRow, assets, referenced, problems);

            if (usesLogo && !brandSection.ContainsKey("logo"))
                problems.Add("a logo element needs a brand kit with a logo");

            string format = Text(project.Row, "Format") ?? "9x16";
            // An unknown format string falls back to the 9x16 canvas size without being reported.
            var (width, height) = Canvas.GetValueOrDefault(format, Canvas["9x16"]);

            double total = Num(project.Row, "Duration", 0);
            // An empty timeline and a non-positive project duration are reported with the same
            // message.
            if (timeline.Scenes.Count == 0 || total <= 0) problems.Add("the timeline has no scenes");

            if (kind == "STILL")
            {
                // A missing, negative or too large time is rejected. For example, with a total of
                // 30, At 31 fails, and the message shows the total with at most three decimals.
                if (stillAt is not double atSeconds || atSeconds < 0 || atSeconds > total)
                    problems.Add($"a still needs At between 0 and {total:0.###} seconds");
            }

            var assetsOut = new Row();
            var assetKeys = new Dictionary<Guid, string>();

            // Referenced ids that lack a row or an ObjectKey are dropped from both maps without a
            // problem being recorded.
            foreach (Guid id in referenced)
            {
                if (!assetRows.TryGetValue(id, out var row))
                    continue;

                var objectKey = Text(row, "ObjectKey");
                if (objectKey == null)
                    continue;

                assetKeys[id] = objectKey;
                // Width and height are null when the column holds no value, rather than 0.
                assetsOut[id.ToString()] = new Row
                {
                    ["kind"] = Text(row, "Kind"),
                    ["format"] = Text(row, "Format"),
                    ["width"] = VideoStudioJson.Get(row, "Width") == null ? null : Int(row, "Width", 0),
                    ["height"] = VideoStudioJson.Get(row, "Height") == null ? null : Int(row, "Height", 0)
                };
            }

            // Any kind other than STILL or DRAFT gets the final mp4 settings; only the draft
            // output carries a scale.
            var output = kind == "STILL"
                ? new Row { ["format"] = "png", ["at"] = stillAt is double at ? Sec(at) : null }
                : kind == "DRAFT"
                    ? new Row
                    {
                        ["format"] = "mp4",
                        ["crf"] = RenderRules.DraftCrf,
                        ["preset"] = "veryfast",
                        ["scale"] = RenderRules.DraftScale
                    }
                    : new Row
                    {
                        ["format"] = "mp4",
                        ["crf"] = RenderRules.FinalCrf,
                        ["preset"] = "veryfast"
                    };

            // The document is returned even when problems were found; the caller decides from
            // Problems and VoicePending whether to render.
            return new()
            {
                Document = new Row
                {
                    ["version"] = 1,
                    ["projectId"] = project.Id.ToString(),
                    ["projectVersion"] = project.Version,
                    ["canvas"] = new Row
                    {
                        ["width"] = width,
                        ["height"] = height,
                        ["fps"] = Int(project.Row, "Fps", DefaultFps),
                        ["duration"] = Sec(total)
                    },
                    ["brand"] = brandSection,
                    ["background"] = background,
                    ["scenes"] = scenes,
                    ["audio"] = new Row
                    {
                        ["voice"] = voice,
                        ["music"] = music
                    },
                    ["assets"] = assetsOut,
                    ["output"] = output
                },
                Problems = problems,
                VoicePending = voicePending,
                AssetKeys = assetKeys
            };
        }
    }
}
