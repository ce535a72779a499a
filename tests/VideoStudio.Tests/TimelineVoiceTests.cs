/*
 * Integration tests of timeline editing and voice-over: saving and validating scenes and clips,
 * compiling the render snapshot, and saving, synthesising and batch-voicing voice lines. Every
 * test starts its own app. A project's Version goes up with each save and each change to its
 * audio, and a write must name the current value or get VERSION_CONFLICT with the current number
 * in Detail. The validation theories feed raw JSON for a single scene or line, so the exact
 * problem text can be matched against the reply detail, and then check that no rows were written.
 */
using System.Text.Json;

namespace VideoStudio.Tests;

public class TimelineVoiceTests
{
    /// <summary>
    /// Wraps one clip in a scene of the given duration, 4 seconds by default.
    /// </summary>
    private static object Scene(object clip, double duration = 4) => new { Duration = duration, Clips = new[] { clip } };

    [Fact]
    public async Task SaveTimeline_lays_scenes_end_to_end_reconciles_by_id_and_bumps_the_version()
    {
        var studio = await Studio.Start();
        var (project, first) = await studio.ProjectWithScene();
        var sceneId = first.GetProperty("Scenes")[0].GetProperty("Id").GetString();
        var clipId = first.GetProperty("Scenes")[0].GetProperty("Clips")[0].GetProperty("Id").GetString();
        // Ties a voice line to the intro scene, so the test can later see it detached when that
        // scene is dropped. The project moves to version 3.
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "On the intro", SceneId = sceneId } }, Generate = false });

        // The new first scene takes over the existing clip by its id and turns it into a pill. The
        // existing scene, sent by id with no name, gets Start 5 and End 6.
        var second = await studio.Ok("maya", "SaveTimeline", new
        {
            ProjectId = project, Version = 3,
            Scenes = new object[]
            {
                new { Name = "New", Duration = 2, Clips = new[] { new { Id = clipId, Type = "pill", Props = new { text = "Moved" } } } },
                new { Id = sceneId, Start = 5, End = 6, Clips = Array.Empty<object>() },
            },
        });
        var third = await studio.Ok("maya", "SaveTimeline", new { ProjectId = project, Version = 4, Scenes = new[] { new { Name = "Only", Duration = 1 } } });

        // Duration is the end of the last scene: 6, not 2 + 1. An explicit Start and End are kept,
        // while a scene without them starts where the previous one ended.
        Assert.Equal((4, 6.0), (second["Version"].GetInt32(), second["Duration"].GetDouble()));
        var scenes = second["Scenes"].EnumerateArray().ToList();
        // A scene sent without a Name is named after its position: 'Scene 2'.
        Assert.Equal((0.0, 2.0, "Scene 2", sceneId), (scenes[0].GetProperty("Start").GetDouble(), scenes[0].GetProperty("End").GetDouble(), scenes[1].GetProperty("Name").GetString(), scenes[1].GetProperty("Id").GetString()));
        Assert.Equal((clipId, "pill"), (scenes[0].GetProperty("Clips")[0].GetProperty("Id").GetString(), scenes[0].GetProperty("Clips")[0].GetProperty("Type").GetString()));
        Assert.Equal((5, 1.0), (third["Version"].GetInt32(), third["Duration"].GetDouble()));
        // After the third save, no clip rows are left for the project. The previous scenes are
        // gone, and their clips with them.
        Assert.Empty(await studio.Rows("CLIPS", "Project", project));
        // The voice line that pointed at the removed scene now has a null SceneId.
        Assert.Equal(JsonValueKind.Null, (await studio.Ok("maya", "GetProject", new { ProjectId = project }))["VoiceLines"][0].GetProperty("SceneId").ValueKind);
        var stale = await studio.Call("maya", "SaveTimeline", new { ProjectId = project, Version = 4, Scenes = Array.Empty<object>() });
        // Version 4 is stale after the third save, and the detail gives the current version, 5.
        Assert.Equal(("VERSION_CONFLICT", "5"), (stale.Code, stale.Detail));
        Assert.Equal("REQUIRED_FIELD_MISSING", (await studio.Call("maya", "SaveTimeline", new { ProjectId = project, Scenes = Array.Empty<object>() })).Code);
    }

    [Theory]
    [InlineData("{\"Name\":\"A\",\"Clips\":[]}", "scene 1 (A): needs Start >= 0 and an End (or Duration) after it")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"text\",\"Start\":3,\"End\":5,\"Props\":{\"text\":\"x\"}}]}", "scene 1, clip 1: Start and End are seconds from the scene start, inside the scene")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"sparkle\"}]}", "scene 1, clip 1: unknown element type 'sparkle' (use ")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"poll\",\"Props\":{\"question\":\" \"}}]}", "scene 1, clip 1 (poll): needs 'question'; scene 1, clip 1 (poll): needs 'items'")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"text\",\"Props\":\"text\"}]}", "scene 1, clip 1: Props must be an object")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"text\",\"Props\":{\"text\":\"x\",\"font\":\"Comic\"}}]}", "scene 1, clip 1 (text): font 'Comic' is not a font")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"card\",\"Props\":{\"title\":\"x\",\"icon\":\"star\"}}]}", "scene 1, clip 1 (card): no icon 'star'")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"quote\",\"Props\":{\"text\":\"x\",\"align\":\"right\"}}]}", "scene 1, clip 1 (quote): 'align' can't be 'right'")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"image\",\"Props\":{\"assetId\":\"5d0c6f0e-0000-4000-8000-000000000001\"}}]}", "scene 1, clip 1 (image): asset 5d0c6f0e-0000-4000-8000-000000000001 is not an image")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"text\",\"Props\":{\"text\":\"x\",\"loop\":{\"preset\":\"pulse\",\"speed\":0}}}]}", "scene 1, clip 1: loop 'speed' must be a number above 0")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"phone\",\"Props\":{\"screen\":[{\"type\":\"chart\"}]}}]}", "scene 1, clip 1 screen 1: unknown element type 'chart' on a phone screen")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"phone\",\"Props\":{\"screen\":[{\"type\":5}]}}]}", "scene 1, clip 1 screen 1: unknown element type '' on a phone screen")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"pill\",\"Props\":{\"text\":\"x\"},\"In\":{\"preset\":\"typewriter\"}}]}", "scene 1, clip 1 (pill): the typewriter entrance is for text only")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"text\",\"Props\":{\"text\":\"x\"},\"Out\":{\"preset\":\"exit-sideways\",\"duration\":-1}}]}", "scene 1, clip 1 out: unknown preset 'exit-sideways' (use fade")]
    [InlineData("{\"Duration\":4,\"Clips\":[{\"Type\":\"stat\",\"Props\":{\"value\":\"9\",\"countAt\":9}}]}", "")]
    public async Task SaveTimeline_refuses_a_timeline_naming_each_problem(string scene, string detail)
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        var saved = await studio.Call("maya", "SaveTimeline", new { ProjectId = project, Version = 1, Scenes = new[] { JsonSerializer.Deserialize<JsonElement>(scene) } });
        // An empty expected detail marks the one case that has to save.
        if (detail.Length == 0)
        {
            // Times inside Props are checked when the snapshot is built, not when the timeline is saved.
            Assert.True(saved.Success);
            var problems = (await studio.Ok("maya", "GetTimelineSnapshot", new { ProjectId = project, Kind = "DRAFT" }))["Problems"];
            // The message is split at its first ' (' and only the rest is compared, so the text
            // before it, which names the scene and clip, is not fixed. countAt 9 lies outside the
            // 0-to-4 second clip.
            Assert.StartsWith("stat): countAt is 9, outside the clip (0 to 4)", problems[0].GetString()!.Split(" (", 2)[1]);
            return;
        }
        Assert.Equal("TIMELINE_NOT_VALID", saved.Code);
        Assert.StartsWith(detail, saved.Detail);
        // A refused timeline writes no scene rows.
        Assert.Empty(await studio.Rows("SCENES"));
    }

    [Fact]
    public async Task GetTimelineSnapshot_compiles_absolute_times_brand_voice_and_asset_urls()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit("Acme", new { Colors = new { primary = "#123456" } });
        var project = await studio.Project("Launch", new { BrandKitId = kit, Format = "1x1" });
        var image = await studio.Image("maya", project);
        // The first scene takes 0 to 2 seconds. The second holds an image from 0.5 to 1.5 seconds
        // within it, with a fade entrance at 0.25.
        await studio.Ok("maya", "SaveTimeline", new
        {
            ProjectId = project, Version = 1,
            Scenes = new object[]
            {
                new { Duration = 2, Clips = Array.Empty<object>() },
                Scene(new { Type = "image", Start = 0.5, End = 1.5, Props = new { assetId = image }, In = new { preset = "fade", at = 0.25 } }),
            },
        });
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Hi" } }, Generate = false });

        // The lower-case kind is accepted.
        var built = await studio.Ok("maya", "GetTimelineSnapshot", new { ProjectId = project, Kind = "draft" });
        var still = await studio.Ok("maya", "GetTimelineSnapshot", new { ProjectId = project, Kind = "STILL", At = 99 });

        var document = built["Snapshot"];
        var element = document.GetProperty("scenes")[1].GetProperty("elements")[0];
        // Times are made absolute by adding the scene start, 2: 0.5→2.5 and 1.5→3.5. The entrance
        // 'at' becomes 0.25+2 = 2.25, so it is relative to the scene, not to the clip.
        Assert.Equal((2.5, 3.5, 2.25), (element.GetProperty("start").GetDouble(), element.GetProperty("end").GetDouble(), element.GetProperty("in").GetProperty("at").GetDouble()));
        // The 1x1 format gives a 1080x1080 canvas, and the duration is 2 + 4 = 6 seconds.
        Assert.Equal((1080, 1080, 6.0), (document.GetProperty("canvas").GetProperty("width").GetInt32(), document.GetProperty("canvas").GetProperty("height").GetInt32(), document.GetProperty("canvas").GetProperty("duration").GetDouble()));
        Assert.Equal("#123456", document.GetProperty("brand").GetProperty("colors").GetProperty("primary").GetString());
        // A draft renders at half scale as mp4.
        Assert.Equal((0.5, "mp4"), (document.GetProperty("output").GetProperty("scale").GetDouble(), document.GetProperty("output").GetProperty("format").GetString()));
        // One voice line was saved with Generate=false and is still pending.
        Assert.Equal(1, built["VoicePending"].GetInt32());
        Assert.Empty(built["Problems"].EnumerateArray());
        // AssetUrls maps each asset id to a media URL under the host's base address.
        Assert.StartsWith("http://127.0.0.1:5080/media/", built["AssetUrls"].GetProperty(image).GetString());
        Assert.Equal("a still needs At between 0 and 6 seconds", still["Problems"][0].GetString());
        // At 99 lies outside 0 to 6 and is reported as a problem. The still snapshot counts no
        // pending voice.
        Assert.Equal(0, still["VoicePending"].GetInt32());
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "GetTimelineSnapshot", new { ProjectId = project, Kind = "gif" })).Code);
    }

    [Fact]
    public async Task GetTimelineSnapshot_reports_what_the_renderer_cannot_draw()
    {
        var studio = await Studio.Start();
        // Unknown music and background presets, duckDb 3 (above the 0 limit) and a music asset id
        // that is no asset of the project.
        var project = await studio.Project("Bare", new { Voice = "", Background = new { preset = "plaid" }, Music = new { preset = "disco", duckDb = 3, assetId = "x" } });
        // A logo clip in a project that has no brand kit.
        await studio.Ok("maya", "SaveTimeline", new { ProjectId = project, Version = 1, Scenes = new[] { Scene(new { Type = "logo" }) } });
        await studio.Patch("PROJECTS", project, new() { ["Voice"] = null });

        var problems = (await studio.Ok("maya", "GetTimelineSnapshot", new { ProjectId = project, Kind = "FINAL" }))["Problems"].EnumerateArray().Select(p => p.GetString()).ToList();

        // Problems come in a fixed order: music checks first, then the background, then the
        // elements.
        Assert.Equal(new[]
        {
            "music: 'duckDb' must be a number up to 0", "music: unknown preset 'disco'", "music: asset x is not an audio file of this project",
            "background: unknown preset 'plaid'", "a logo element needs a brand kit with a logo",
        }, problems);
    }

    [Fact]
    public async Task SaveVoiceLines_synthesises_inline_lays_lines_end_to_end_and_dubs_from_an_audio_asset()
    {
        var studio = await Studio.Start();
        var (project, _) = await studio.ProjectWithScene();
        // A 2-second WAV upload, added as an audio asset of the project.
        var wav = (await studio.Ok("maya", "AddAsset", new { ProjectId = project, MediaId = await studio.Upload("maya", Bytes.Wav(2), "take.wav", "audio/wav") })).Id;

        // Version 2 is the project's version after its timeline save.
        var saved = await studio.Ok("maya", "SaveVoiceLines", new
        {
            ProjectId = project, Version = 2,
            Lines = new object[] { new { Text = "Fifteen letters" }, new { Text = "Recorded", AudioAssetId = wav }, new { Text = "Late", Start = 10, Voice = "en-GB-Oliver" } },
        });

        var lines = saved["Lines"].EnumerateArray().ToList();
        // The first and third lines are synthesised. The recorded line takes its audio from the
        // asset and is not counted as generated.
        Assert.Equal((3, 2, 0), (saved["Version"].GetInt32(), saved["Generated"].GetInt32(), saved["Pending"].GetInt32()));
        Assert.Equal((0.0, 1.0, "READY"), (lines[0].GetProperty("Start").GetDouble(), lines[0].GetProperty("Duration").GetDouble(), lines[0].GetProperty("Status").GetString()));
        // The second line starts at 1.3: the first line, which starts at 0, lasts 1.0 second, and
        // a 0.3-second gap follows. Its 2.0-second length comes from the WAV.
        Assert.Equal((1.3, 2.0, true, wav), (lines[1].GetProperty("Start").GetDouble(), lines[1].GetProperty("Duration").GetDouble(), lines[1].GetProperty("AudioFromAsset").GetBoolean(), lines[1].GetProperty("AudioAssetId").GetString()));
        // An explicit Start of 10 is kept instead of following the line before it, and the line
        // keeps its own voice.
        Assert.Equal((10.0, "en-GB-Oliver"), (lines[2].GetProperty("Start").GetDouble(), lines[2].GetProperty("Voice").GetString()));
        var stale = await studio.Call("maya", "SaveVoiceLines", new { ProjectId = project, Version = 2, Lines = Array.Empty<object>() });
        // Version 2 is stale after the save above moved the project to version 3.
        Assert.Equal(("VERSION_CONFLICT", "3"), (stale.Code, stale.Detail));
    }

    [Theory]
    [InlineData("{\"Text\":\" \"}", "DATA_NOT_VALID", "Lines[0].Text: 1 to 1000 characters")]
    [InlineData("{\"Text\":\"x\",\"Voice\":\"en-US-Ava\",\"Start\":-1}", "DATA_NOT_VALID", "Lines[0].Start")]
    [InlineData("{\"Text\":\"x\",\"Voice\":\"en-US-Ava\",\"SceneId\":\"5d0c6f0e-0000-4000-8000-000000000001\"}", "DATA_NOT_VALID", "Lines[0].SceneId")]
    [InlineData("{\"Text\":\"x\",\"AudioAssetId\":\"IMAGE\"}", "DATA_NOT_VALID", "Lines[0].AudioAssetId: an audio asset of this project or its brand kit, of known length")]
    [InlineData("{\"Text\":\"x\",\"Voice\":\"\"}", "VOICE_REQUIRED", "Lines[0]")]
    public async Task SaveVoiceLines_checks_every_line_before_writing(string line, string code, string detail)
    {
        var studio = await Studio.Start();
        var project = await studio.Project("Silent", new { Voice = "" });
        // Swaps in a real image asset of the project, to show a non-audio asset is refused as a
        // line's audio.
        var body = line.Replace("IMAGE", await studio.Image("maya", project));
        var saved = await studio.Call("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { JsonSerializer.Deserialize<JsonElement>(body) } });
        Assert.Equal((code, detail), (saved.Code, saved.Detail));
        // A refused save writes no voice lines at all.
        Assert.Empty(await studio.Rows("VOICE_LINES"));
    }

    [Fact]
    public async Task Resaving_unchanged_text_keeps_the_recording_and_a_change_replaces_it()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        // Generate is left out here, and the line comes back with an audio asset, so it was voiced
        // as part of the save.
        var first = (await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Keep me" } } }))["Lines"][0];
        var id = first.GetProperty("Id").GetString();
        var asset = first.GetProperty("AudioAssetId").GetString();

        // The text differs only by surrounding spaces. It counts as unchanged, nothing is
        // generated and the same asset is kept.
        var same = await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Id = id, Text = " Keep me " } } });
        var changed = await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Id = id, Text = "Changed" } } });

        Assert.Equal((0, asset), (same["Generated"].GetInt32(), same["Lines"][0].GetProperty("AudioAssetId").GetString()));
        Assert.Equal(1, changed["Generated"].GetInt32());
        Assert.NotEqual(asset, changed["Lines"][0].GetProperty("AudioAssetId").GetString());
        // Changing the text replaced the recording, and the old asset row was deleted.
        Assert.Empty(await studio.Rows("ASSETS", "Id", asset));
    }

    [Fact]
    public async Task GenerateVoiceLine_regenerates_only_a_stale_line_or_when_forced()
    {
        var studio = await Studio.Start();
        var glossary = (await studio.Ok("maya", "SaveGlossary", new { Name = "Words" })).Id;
        // Gives SQL a spoken form in a glossary, and the brand kit below links that glossary to
        // the project.
        await studio.Ok("maya", "SaveGlossaryTerm", new { GlossaryId = glossary, Term = "SQL", Pronunciations = new[] { new { Spoken = "sequel" } } });
        var project = await studio.Project("Launch", new { BrandKitId = await studio.Kit("Acme", new { GlossaryId = glossary }) });
        var line = (await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "We love SQL." } }, Generate = false }))["Lines"][0].GetProperty("Id").GetString();

        var generated = await studio.Ok("maya", "GenerateVoiceLine", new { ProjectId = project, LineId = line });
        // The line is unchanged since it was generated, so no new audio is made and the asset
        // stays the same.
        var again = await studio.Ok("maya", "GenerateVoiceLine", new { ProjectId = project, LineId = line });
        // Force makes new audio even though the line is unchanged.
        var forced = await studio.Ok("maya", "GenerateVoiceLine", new { ProjectId = project, LineId = line, Force = true });

        Assert.Equal("READY", generated["Status"].GetString());
        Assert.Equal(generated["AudioAssetId"].GetString(), again["AudioAssetId"].GetString());
        Assert.NotEqual(generated["AudioAssetId"].GetString(), forced["AudioAssetId"].GetString());
        // Version 4 = 1 at creation + 1 for saving the lines + 1 each for the two calls that
        // produced new audio.
        Assert.Equal(4, (await studio.Ok("maya", "GetProject", new { ProjectId = project }))["Version"].GetInt32());
        // The line exists, but under a different project, and is reported as not found.
        Assert.Equal("NOT_FOUND", (await studio.Call("maya", "GenerateVoiceLine", new { ProjectId = await studio.Project("Other"), LineId = line })).Code);
    }

    [Fact]
    public async Task ListVoices_lists_the_speech_voices_by_language()
    {
        var studio = await Studio.Start();
        // Three voices in all. Filtering by the 'de' language gives de-DE-Lena first, and
        // signed-out callers are refused.
        Assert.Equal(3, (await studio.Ok("mark", "ListVoices")).Data.GetArrayLength());
        Assert.Equal("de-DE-Lena", (await studio.Ok("mark", "ListVoices", new { Language = "de" })).Data[0].GetProperty("Id").GetString());
        Assert.Equal("NOT_SIGNED_IN", (await studio.Call(null, "ListVoices")).Code);
    }

    [Fact]
    public async Task RunVoiceJob_voices_the_pending_lines_of_active_projects_and_marks_failures()
    {
        var studio = await Studio.Start();
        var active = await studio.Project("Active");
        var retired = await studio.Project("Retired");
        // The second line names a voice that does not exist, so synthesising it fails.
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = active, Lines = new object[] { new { Text = "Good" }, new { Text = "Bad", Voice = "xx-Gone" } }, Generate = false });
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = retired, Lines = new[] { new { Text = "Waiting" } }, Generate = false });
        // The project is deactivated after its line was saved, so the job should pass it over.
        await studio.Ok("maya", "SaveProject", new { Id = retired, IsActive = false });

        // Runs the voice job the way the scheduler does: no signed-in user, Mode JOB.
        var run = await studio.Ok(null, "HWS_APP_VIDEO_STUDIO_RUN_VOICE_JOB", new { Mode = "JOB" });

        Assert.Equal((1, 1), (run["Generated"].GetInt32(), run["Failed"].GetInt32()));
        var lines = (await studio.Ok("maya", "GetProject", new { ProjectId = active }))["VoiceLines"].EnumerateArray().ToList();
        // The failed line records the speech error code followed by the cause.
        Assert.Equal(("READY", "FAILED", "HWS_APP_VIDEO_STUDIO_SPEECH_FAILED VOICE_NOT_FOUND"), (lines[0].GetProperty("Status").GetString(), lines[1].GetProperty("Status").GetString(), lines[1].GetProperty("Error").GetString()));
        // The inactive project's line is left PENDING.
        Assert.Equal("PENDING", (await studio.Ok("maya", "GetProject", new { ProjectId = retired }))["VoiceLines"][0].GetProperty("Status").GetString());
    }
}
