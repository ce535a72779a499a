/*
 * Integration tests of the render pipeline: requesting, viewing, cancelling and subscribing to
 * renders, then the worker side of claiming a job under a lease, reporting progress, completing or
 * failing it, and the periodic sweep. Each test starts its own app through Studio.Start. Ready
 * adds a one-scene project with a second member, and Claim takes the next queued job under a
 * worker name that later progress, complete and fail calls must repeat exactly. Assertions read
 * both command replies and raw collection rows through Rows, and the sweep test forces rows into
 * lost-lease and pending-voice states with Patch before running the job.
 */
using System.Text.Json;

namespace VideoStudio.Tests;

public class RenderTests
{
    /// <summary>
    /// Shared starting point: a fresh app, a project whose timeline holds one 4-second text scene
    /// (project version 2), and the user 'mark' added as a project member.
    /// </summary>
    private static async Task<(Studio Studio, string Project)> Ready()
    {
        var studio = await Studio.Start();
        var (project, _) = await studio.ProjectWithScene();
        await studio.Grant(project, "mark");
        return (studio, project);
    }

    /// <summary>
    /// Returns the id of the job handed to this worker. When the queue is empty, Job is JSON null
    /// and GetProperty throws, so call it only while a job is queued.
    /// </summary>
    private static async Task<string> Claim(Studio studio, string worker = "w1") =>
        (await studio.Ok("rita", "ClaimRenderJob", new { Worker = worker }))["Job"].GetProperty("Id").GetString()!;

    [Fact]
    public async Task RequestRender_queues_a_job_returns_the_twin_and_runs_the_voice_step_inline()
    {
        var (studio, project) = await Ready();
        // Generate=false leaves the line's audio pending, so the render request below has to voice
        // it before the job is ready.
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Voiced at render" } }, Generate = false });

        var queued = await studio.Ok("mark", "RequestRender", new { ProjectId = project, Kind = "DRAFT" });
        // Differs from the first request only in the case of Kind, and the same job id comes back:
        // kind is matched case-insensitively, and an identical active request is not queued a
        // second time.
        var twin = await studio.Ok("mark", "RequestRender", new { ProjectId = project, Kind = "draft" });

        // Version 3 is 2 from the timeline save plus 1 from SaveVoiceLines. Step READY shows the
        // voice step already ran inside the request.
        Assert.Equal(("QUEUED", "READY", 3), (queued["Status"].GetString(), queued["Step"].GetString(), queued["ProjectVersion"].GetInt32()));
        Assert.Equal(queued.Id, twin.Id);
        var job = (await studio.Rows("RENDER_JOBS", "Id", queued.Id))[0];
        // The job row keeps its snapshot as a JSON string, so it is parsed again to reach
        // audio.voice[0] and the asset made for that line.
        var voice = JsonSerializer.Deserialize<JsonElement>(job.GetProperty("Snapshot").GetString()!).GetProperty("audio").GetProperty("voice")[0];
        Assert.Equal("VOICE", (await studio.Rows("ASSETS", "Id", voice.GetProperty("assetId").GetString()))[0].GetProperty("Source").GetString());
        Assert.Equal(queued.Id, (await studio.Ok("maya", "ListProjects"))["Projects"][0].GetProperty("LastRender").GetProperty("Id").GetString());
    }

    [Fact]
    public async Task RequestRender_needs_the_render_policy_for_a_final_and_a_valid_timeline()
    {
        var (studio, project) = await Ready();
        var empty = await studio.Project("Empty");

        // The member granted in Ready may not request a FINAL render.
        var final = await studio.Call("mark", "RequestRender", new { ProjectId = project, Kind = "FINAL" });
        // A project that never saved a timeline has no scenes, and the refusal names that in its
        // detail.
        var invalid = await studio.Call("maya", "RequestRender", new { ProjectId = empty, Kind = "DRAFT" });
        // No Kind is given here and the reply says FINAL, so FINAL is the default kind.
        var allowed = await studio.Ok("maya", "RequestRender", new { ProjectId = project });

        Assert.Equal("RENDER_NOT_ALLOWED", final.Code);
        Assert.Equal(("TIMELINE_NOT_VALID", "the timeline has no scenes"), (invalid.Code, invalid.Detail));
        Assert.Equal("FINAL", allowed["Kind"].GetString());
        Assert.Contains(await studio.Rows("AUDIT_LOG", "Project", project), row => row.GetProperty("Action").GetString() == "RENDER_REQUESTED");
    }

    [Fact]
    public async Task GetRender_and_ListRenders_show_a_projects_renders_to_its_members_only()
    {
        var (studio, project) = await Ready();
        var draft = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        // A STILL takes an At time in seconds, which GetRender returns as StillAt.
        var still = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "STILL", At = 1.5 })).Id;

        var one = await studio.Ok("mark", "GetRender", new { RenderId = draft });
        // Two renders exist, but with Limit 0 the list holds exactly one entry, the later still.
        var list = await studio.Ok("mark", "ListRenders", new { ProjectId = project, Limit = 0 });

        Assert.Equal(("DRAFT", "QUEUED"), (one["Kind"].GetString(), one["Status"].GetString()));
        Assert.Equal(still, Assert.Single(list.Data.EnumerateArray()).GetProperty("Id").GetString());
        Assert.Equal(1.5, (await studio.Ok("mark", "GetRender", new { RenderId = still }))["StillAt"].GetDouble());
        // A signed-in user without membership is denied the render.
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("rita", "GetRender", new { RenderId = draft })).Code);
        // This user's listing is expected to fail with NOT_FOUND.
        Assert.Equal("NOT_FOUND", (await studio.Call("otto", "ListRenders", new { ProjectId = project })).Code);
    }

    [Fact]
    public async Task CancelRender_cancels_an_active_render_once_and_the_worker_is_told_to_stop()
    {
        var (studio, project) = await Ready();
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        // Claiming makes the job active and held by worker w1, so the cancel below acts on a
        // render that is already running.
        await Claim(studio);

        var cancelled = await studio.Ok("mark", "CancelRender", new { RenderId = render });
        // A second cancel is refused, and the current status is given in Detail.
        var again = await studio.Call("mark", "CancelRender", new { RenderId = render });
        // The holding worker's progress report still succeeds after the cancel. Its Cancelled flag
        // is how the worker learns to stop.
        var progress = await studio.Ok("rita", "ReportRenderProgress", new { JobId = render, Worker = "w1", Progress = 50 });

        Assert.Equal("CANCELLED", cancelled["Status"].GetString());
        Assert.Equal(("RENDER_NOT_CANCELLABLE", "CANCELLED"), (again.Code, again.Detail));
        Assert.True(progress["Cancelled"].GetBoolean());
    }

    [Theory]
    [InlineData("project:{P}", null)]
    [InlineData("render:{R}", null)]
    [InlineData("Project:{P}", "TOPIC_NOT_VALID")]
    [InlineData("project:", "TOPIC_NOT_VALID")]
    [InlineData("render:{P}", "NOT_FOUND")]
    public async Task SubscribeRenders_checks_the_topic_and_membership(string topic, string? code)
    {
        var (studio, project) = await Ready();
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        var reply = await studio.Call("mark", "SubscribeRenders", new { Topic = topic.Replace("{P}", project).Replace("{R}", render) });
        Assert.Equal(code, reply.Code);
        // For every accepted topic, a user who is not a project member is refused.
        if (code == null) Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("rita", "SubscribeRenders", new { Topic = topic.Replace("{P}", project).Replace("{R}", render) })).Code);
    }

    [Fact]
    public async Task ClaimRenderJob_hands_out_stills_then_drafts_then_finals_under_a_lease()
    {
        var (studio, project) = await Ready();
        // Requests are made in the order final, draft, still, so the claim order shows priority by
        // kind, not by age.
        var final = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "FINAL" })).Id;
        var draft = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        var still = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "STILL", At = 1 })).Id;

        var first = await studio.Ok("rita", "ClaimRenderJob", new { Worker = "w1" });
        var order = new[] { first["Job"].GetProperty("Id").GetString(), await Claim(studio), await Claim(studio) };
        var empty = await studio.Ok("rita", "ClaimRenderJob", new { Worker = "w1" });

        Assert.Equal(new[] { still, draft, final }, order);
        // The lease lasts 600 seconds, and the first claim counts as attempt 1.
        Assert.Equal((600, 1), (first["LeaseSeconds"].GetInt32(), first["Job"].GetProperty("Attempt").GetInt32()));
        Assert.Equal("png", first["Job"].GetProperty("Snapshot").GetProperty("output").GetProperty("format").GetString());
        var lease = (await studio.Rows("RENDER_JOBS", "Id", still))[0].GetProperty("LeaseUntil").GetDateTime();
        // The stored lease ends about ten minutes after the claim. The 9-to-11-minute window
        // leaves room for the time the test takes.
        Assert.InRange(lease, DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11));
        // An empty queue is still a successful reply, with a message code and a null Job.
        Assert.Equal(("HWS_APP_VIDEO_STUDIO_NO_JOB", JsonValueKind.Null), (empty.Message, empty["Job"].ValueKind));
        // A worker name of only whitespace counts as missing.
        Assert.Equal("REQUIRED_FIELD_MISSING", (await studio.Call("rita", "ClaimRenderJob", new { Worker = " " })).Code);
    }

    [Fact]
    public async Task ClaimRenderJob_fails_a_job_whose_asset_is_gone()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        var image = await studio.Image("maya", project);
        // A new project is at version 1. The single scene shows the uploaded image.
        await studio.Ok("maya", "SaveTimeline", new { ProjectId = project, Version = 1, Scenes = new[] { new { Duration = 2, Clips = new[] { new { Type = "image", Props = new { assetId = image } } } } } });
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        // The asset row is removed directly through the host's database action, outside the app's
        // commands, so the timeline still points at it.
        await studio.Host.RunAction(new() { Action = Actions().DeleteRecordById, Data = new DeleteRecordByIdModel { Collection = "HWS_APP_VIDEO_STUDIO_ASSETS", Id = Guid.Parse(image) } });

        // The claim succeeds but hands out nothing. The only queued job is failed instead, because
        // its asset cannot be fetched.
        var claim = await studio.Ok("rita", "ClaimRenderJob", new { Worker = "w1" });

        Assert.Equal(JsonValueKind.Null, claim["Job"].ValueKind);
        var job = await studio.Ok("maya", "GetRender", new { RenderId = render });
        Assert.Equal(("FAILED", $"Asset {image} could not be fetched"), (job["Status"].GetString(), job["Error"].GetString()));
    }

    /// <summary>
    /// The host's database actions, used to build raw record requests such as the delete above.
    /// </summary>
    private static DatabaseActions Actions() => Dorravel.Workspace.Abstractions.Core.Actions.Get().Provider().Database();

    [Fact]
    public async Task ReportRenderProgress_renews_the_lease_and_accepts_only_the_holding_worker()
    {
        var (studio, project) = await Ready();
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        await Claim(studio);

        // FramesDone 1300 over FramesTotal 1200 is stored as 1200, and progress stays at 99. It
        // reaches 100 only on completion, and the step name is stored upper-cased.
        var reported = await studio.Ok("rita", "ReportRenderProgress", new { JobId = render, Worker = "w1", Step = "mixing", FramesDone = 1300, FramesTotal = 1200 });
        // 'W1' differs from the holder 'w1' only in case and is refused, so worker names are
        // compared case-sensitively. Detail carries the job's status.
        var other = await studio.Call("rita", "ReportRenderProgress", new { JobId = render, Worker = "W1" });
        // VOICE is not accepted as a step a worker may report.
        var step = await studio.Call("rita", "ReportRenderProgress", new { JobId = render, Worker = "w1", Step = "VOICE" });

        Assert.False(reported["Cancelled"].GetBoolean());
        var view = await studio.Ok("maya", "GetRender", new { RenderId = render });
        Assert.Equal(("MIXING", 1200, 99), (view["Step"].GetString(), view["FramesDone"].GetInt32(), view["Progress"].GetInt32()));
        Assert.Equal(("JOB_NOT_HELD", "RENDERING"), (other.Code, other.Detail));
        Assert.Equal("DATA_NOT_VALID", step.Code);
    }

    [Fact]
    public async Task CompleteRenderJob_stores_an_mp4_or_a_still_image_and_makes_videos_the_last_render()
    {
        var (studio, project) = await Ready();
        var draft = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        var still = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "STILL", At = 2 })).Id;
        // Stills are claimed before drafts, so worker 's' holds the still and 'd' holds the draft.
        await Claim(studio, "s");
        await Claim(studio, "d");

        // A PNG output is refused for a video job, and the next line refuses MP4 bytes for a
        // still.
        var notMp4 = await studio.Call("rita", "CompleteRenderJob", new { JobId = draft, Worker = "d", OutputBase64 = Convert.ToBase64String(Bytes.Png(2, 2)) });
        var notImage = await studio.Call("rita", "CompleteRenderJob", new { JobId = still, Worker = "s", OutputBase64 = Convert.ToBase64String(Bytes.Mp4()) });
        // The output may carry a data-URL prefix. The poster is a JPEG, and the duration is given
        // in seconds.
        var video = await studio.Ok("rita", "CompleteRenderJob", new { JobId = draft, Worker = "d", OutputBase64 = "data:video/mp4;base64," + Convert.ToBase64String(Bytes.Mp4()), PosterBase64 = Convert.ToBase64String(Bytes.Jpeg(2, 2)), DurationSeconds = 4 });
        var image = await studio.Ok("rita", "CompleteRenderJob", new { JobId = still, Worker = "s", OutputBase64 = Convert.ToBase64String(Bytes.Png(2, 2)) });

        Assert.Equal("ASSET_FORMAT_NOT_SUPPORTED", notMp4.Code);
        Assert.Equal("ASSET_FORMAT_NOT_SUPPORTED", notImage.Code);
        Assert.Equal(("DONE", 100, 4.0), (video["Status"].GetString(), video["Progress"].GetInt32(), video["DurationSeconds"].GetDouble()));
        // The stored media equals the raw MP4 bytes, so the prefix was stripped before decoding.
        Assert.Equal(Bytes.Mp4(), studio.Host.Media.Find(Guid.Parse(video["OutputMediaId"].GetString()!))!.Bytes);
        Assert.Equal("image/jpeg", studio.Host.Media.Find(Guid.Parse(video["PosterMediaId"].GetString()!))!.MimeType);
        // A still sent without a poster uses its own image as the poster URL.
        Assert.Equal(image["OutputUrl"].GetString(), image["PosterUrl"].GetString());
        var last = (await studio.Ok("maya", "GetProject", new { ProjectId = project }))["LastRender"];
        // LastRender stays on the draft even though the still completed after it, so only videos
        // become the last render.
        Assert.Equal((draft, "DONE"), (last.GetProperty("Id").GetString(), last.GetProperty("Status").GetString()));
        var late = await studio.Call("rita", "CompleteRenderJob", new { JobId = draft, Worker = "d", OutputBase64 = "AAAA" });
        // A job that is already DONE is no longer held by anyone, and its status comes back in
        // Detail.
        Assert.Equal(("JOB_NOT_HELD", "DONE"), (late.Code, late.Detail));
    }

    [Fact]
    public async Task FailRenderJob_requeues_a_retryable_failure_until_the_third_attempt()
    {
        var (studio, project) = await Ready();
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "FINAL" })).Id;
        var outcomes = new List<string>();
        // Each round claims the requeued job again and reports a retryable failure. Attempts 1 and
        // 2 go back to the queue, and the third fails for good.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await Claim(studio);
            var failed = await studio.Ok("rita", "FailRenderJob", new { JobId = render, Worker = "w1", Error = "token=abc123 crashed", Retryable = true, Step = "mixing" });
            outcomes.Add(failed["Status"].GetString() + "/" + failed["Requeued"].GetBoolean());
        }

        Assert.Equal(new[] { "QUEUED/True", "QUEUED/True", "FAILED/False" }, outcomes);
        var view = await studio.Ok("maya", "GetRender", new { RenderId = render });
        // The value after 'token=' is masked in the stored error. The step is stored upper-cased,
        // and all three attempts are counted.
        Assert.Equal(("MIXING", "token=[hidden] crashed", 3), (view["Step"].GetString(), view["Error"].GetString(), view["Attempts"].GetInt32()));
        Assert.Contains(await studio.Rows("AUDIT_LOG", "Project", project), row => row.GetProperty("Action").GetString() == "RENDER_FAILED");
    }

    [Fact]
    public async Task FailRenderJob_fails_a_job_at_once_when_the_failure_is_not_retryable()
    {
        var (studio, project) = await Ready();
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        await Claim(studio);
        // With no Error and no Retryable, the failure is final and gets a generic message. The
        // 9003-character log tail is cut to 8000 characters; only the length is checked, not which
        // part is kept.
        var failed = await studio.Ok("rita", "FailRenderJob", new { JobId = render, Worker = "w1", LogTail = new string('x', 9000) + "end" });
        Assert.Equal(("FAILED", "The worker reported a failure"), (failed["Status"].GetString(), (await studio.Ok("maya", "GetRender", new { RenderId = render }))["Error"].GetString()));
        Assert.Equal(8000, (await studio.Ok("maya", "GetRender", new { RenderId = render }))["LogTail"].GetString()!.Length);
    }

    [Fact]
    public async Task RunRenderSweepJob_requeues_or_fails_lost_leases_and_runs_queued_voice_steps()
    {
        var (studio, project) = await Ready();
        var other = (await studio.ProjectWithScene()).Project;
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = other, Lines = new[] { new { Text = "Later" } }, Generate = false });
        // This snapshot is taken while the line is still pending. It is written into the voice job
        // below, so the sweep finds voice work to do.
        var pendingSnapshot = (await studio.Ok("maya", "GetTimelineSnapshot", new { ProjectId = other, Kind = "DRAFT" }))["Snapshot"];
        var lost = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;
        var spent = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "FINAL" })).Id;
        await Claim(studio);
        // Draft is claimed before final, so both jobs of the first project are now held by w1.
        await Claim(studio);
        // This request voices inline like any other. The patch below puts the job back to QUEUED
        // with step VOICE and the pending snapshot.
        var voice = (await studio.Ok("maya", "RequestRender", new { ProjectId = other, Kind = "DRAFT" })).Id;
        // A lease that ended a minute ago counts as lost.
        await studio.Patch("RENDER_JOBS", lost, new() { ["LeaseUntil"] = DateTime.UtcNow.AddMinutes(-1) });
        // With 3 attempts already spent, the lost lease can no longer be retried.
        await studio.Patch("RENDER_JOBS", spent, new() { ["LeaseUntil"] = DateTime.UtcNow.AddMinutes(-1), ["Attempts"] = 3 });
        await studio.Patch("RENDER_JOBS", voice, new() { ["Status"] = "QUEUED", ["Step"] = "VOICE", ["Snapshot"] = pendingSnapshot.GetRawText() });

        // Runs the sweep the way the scheduler does: no signed-in user, Mode JOB.
        var swept = await studio.Ok(null, "HWS_APP_VIDEO_STUDIO_RUN_RENDER_SWEEP_JOB", new { Mode = "JOB" });

        // One job of each outcome: voiced, requeued and failed.
        Assert.Equal((1, 1, 1), (swept["Voiced"].GetInt32(), swept["Requeued"].GetInt32(), swept["Failed"].GetInt32()));
        string Status(JsonElement row) => row.GetProperty("Status").GetString() + "/" + row.GetProperty("Step").GetString();
        Assert.Equal("QUEUED/READY", Status((await studio.Rows("RENDER_JOBS", "Id", lost))[0]));
        // The failed job keeps the step it was in when its lease ran out.
        Assert.Equal("FAILED/RENDERING", Status((await studio.Rows("RENDER_JOBS", "Id", spent))[0]));
        Assert.Equal("QUEUED/READY", Status((await studio.Rows("RENDER_JOBS", "Id", voice))[0]));
        // The other project's voice line ends up READY.
        Assert.Equal("READY", (await studio.Ok("maya", "GetProject", new { ProjectId = other }))["VoiceLines"][0].GetProperty("Status").GetString());
    }
}
