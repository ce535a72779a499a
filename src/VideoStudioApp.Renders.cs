namespace Dorravel.Workspace.App.VideoStudio;

using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Models;

public partial class VideoStudioApp
{
  /// <summary>
  /// Hands the highest-priority ready job to a worker. Both an empty queue and a job failed on a
  /// missing asset answer NO_JOB with a null Job, so the worker simply asks again.
  /// </summary>
  public Task<APIResult> ClaimRenderJob(object? obj) => Run("ClaimRenderJob", async () =>
  {
    // The claiming identity is recorded on every job so a half-rendered job can be traced back.
    var workerUser = await RequireUser();
    // A missing body becomes an empty model, so an absent Worker surfaces as
    // REQUIRED_FIELD_MISSING rather than a null dereference.
    var input = VideoStudioJson.Read<ClaimRenderJobModel>(obj) ?? new();
    var worker = Blank(input.Worker) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, "Worker");

    // A crashed worker's lease is swept before we claim.
    if (DateTime.UtcNow - _lastClaimSweep > ClaimSweepEvery)
    {
      // The stamp moves before the sweep runs, so claims arriving during a slow or failing sweep
      // do not start another one until ClaimSweepEvery has passed again.
      _lastClaimSweep = DateTime.UtcNow;
      await SweepRenders(1);
    }

    // One claim at a time. Reading the queue and writing the claim are two round trips, so
    // two workers asking at once could otherwise read the same job and both start it.
    await ClaimGate.WaitAsync();
    Dictionary<string, object?> job;
    try
    {
      // Only rows that are both QUEUED and READY are candidates. A retry from FailRenderJob sets
      // both, so a requeued job competes again by its original CreatedOn.
      var queued = await Query("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", new List<DatabaseQuerySearchItem>
      {
        Eq("Status", "QUEUED"),
        Eq("Step", "READY")
      }, null);
      // Stills ship the frame the user is watching; drafts and exports follow.
      job = queued.OrderBy(row => ClaimPriority(Text(row, "Kind"))).ThenBy(row => Date(row, "CreatedOn")).FirstOrDefault();
      // Returning inside the try still releases ClaimGate through the finally.
      if (job is null)
      {
        // Idle workers poll, so "no job" is logged at most once per ClaimIdleLogEvery across all
        // workers.
        if (DateTime.UtcNow - _lastIdleClaimLog > ClaimIdleLogEvery)
        {
          _lastIdleClaimLog = DateTime.UtcNow;
          _logger.LogInformation("[VideoStudio] Claim allowed for worker {Worker} (user {User}): no job ready", worker, workerUser);
        }
        return SuccessCodes.Get().VideoStudioApp().NO_JOB.GetAPIResult(new Dictionary<string, object?> { ["Job"] = null });
      }
      // Without a CreatedOn the wait falls back to now and logs as 0 s.
      _logger.LogInformation("[VideoStudio] Claim allowed for worker {Worker} (user {User}): got {Kind} render {Job}, queued {Waited:0} s", worker, workerUser, Text(job, "Kind"), RowId(job), (DateTime.UtcNow - (Date(job, "CreatedOn") ?? DateTime.UtcNow)).TotalSeconds);
      // This write must stay inside the gate: once Status leaves QUEUED, the next claimer's query
      // no longer sees the job. Attempts is raised here, at claim, so FailRenderJob counts the
      // attempt that just ran. Error and NextRetryAt left by an earlier attempt are cleared.
      await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", RowId(job), new Dictionary<string, object?>
      {
        ["Status"]     = "RENDERING",
        ["Step"]       = "RENDERING",
        ["Worker"]     = worker,
        ["LeaseUntil"] = DateTime.UtcNow.Add(RenderRules.Lease),
        ["Attempts"]   = Int(job, "Attempts") + 1,
        ["StartedAt"]  = DateTime.UtcNow,
        ["Progress"]   = 0,
        ["FramesDone"] = 0,
        ["Error"]      = null,
        ["NextRetryAt"]= null
      });
    }
    finally { ClaimGate.Release(); }
    // Asset lookups run after the gate is released, so slow URL minting never holds up other
    // claims.
    var jobId = RowId(job);

    // Every asset the snapshot names, resolved to a signed URL once and handed to the worker.
    // A failure to resolve is the project's fault, not the worker's, so the job fails here.
    var snapshot = VideoStudioJson.Get(job, "Snapshot") as Dictionary<string, object?> ?? new Dictionary<string, object?>();
    // A snapshot without an assets map yields no ids, and the job is handed out with empty
    // AssetUrls.
    var assetIds = snapshot.TryGetValue("assets", out var sa) && sa is Dictionary<string, object?> assetMap ? assetMap.Keys : (IEnumerable<string>)Array.Empty<string>();
    var urls = new Dictionary<string, string?>();
    // The snapshot may name assets that no longer exist; those resolve to no URL and fail the
    // job below instead of dropping the whole claim.
    foreach (var assetId in assetIds) urls[assetId] = Guid.TryParse(assetId, out var id) && await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", id) is { } asset ? await TryMintUrl(Text(asset, "ObjectKey")) : null;
    // A default KeyValuePair has a null Key, so this matches only when some asset really resolved
    // to no URL. The first such asset is named in the error.
    if (urls.FirstOrDefault(pair => pair.Value is null) is { Key: not null } missing)
    {
      // The job ends FAILED rather than requeued, although Attempts was already raised.
      await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId, new Dictionary<string, object?>
      {
        ["Status"]     = "FAILED",
        ["Error"]      = $"Asset {missing.Key} could not be fetched",
        ["FinishedAt"] = DateTime.UtcNow,
        ["LeaseUntil"] = null
      });
      // The row is read back so subscribers receive what was stored, not the update dictionary.
      var failed = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
      await Publish(failed);
      return SuccessCodes.Get().VideoStudioApp().NO_JOB.GetAPIResult(new Dictionary<string, object?> { ["Job"] = null });
    }

    // Read back for the same reason, so the response carries the raised Attempts.
    var claimed = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
    await Publish(claimed);
    await Audit(GuidOf(claimed, "Project"), "RENDER", jobId, "RENDER_CLAIMED", null, new { Worker = worker }, workerUser);
    // StillAt stays null when absent instead of becoming a number. LeaseSeconds is how long the
    // lease runs from now; each progress report extends it by the same amount.
    return SuccessCodes.Get().VideoStudioApp().JOB_CLAIMED.GetAPIResult(new Dictionary<string, object?>
    {
      ["Job"] = new Dictionary<string, object?>
      {
        ["Id"]        = jobId,
        ["ProjectId"] = GuidOf(claimed, "Project"),
        ["Kind"]      = Text(claimed, "Kind"),
        ["StillAt"]   = VideoStudioJson.Get(claimed, "StillAt") is null ? null : Num(claimed, "StillAt"),
        ["Attempt"]   = Int(claimed, "Attempts"),
        ["Snapshot"]  = snapshot
      },
      ["AssetUrls"]  = urls,
      ["LeaseSeconds"] = (int)RenderRules.Lease.TotalSeconds
    });
  });

  /// <summary>
  /// A still is a frame the author is waiting on, so it leaves the queue before a draft and a
  /// draft before an export. The tie-break in the claim is the age.
  /// </summary>
  private static int ClaimPriority(string? kind) => kind switch
  {
    "STILL" => 0,
    "DRAFT" => 1,
    _       => 2
  };

  /// <summary>
  /// Progress reports double as the heartbeat: each one extends the lease by RenderRules.Lease from
  /// now.
  /// </summary>
  public Task<APIResult> ReportRenderProgress(object? obj) => Run("ReportRenderProgress", async () =>
  {
    await RequireUser();
    var input = VideoStudioJson.Read<ReportRenderProgressModel>(obj) ?? new();
    // Cancelled is not an error: the worker only needs to stop. Answering here is what lets a user
    // abandon a render without the worker being told by a separate channel.
    var job = await HeldJob(input.JobId, input.Worker, allowCancelled: true);
    if (Text(job, "Status") == "CANCELLED")
      return SuccessCodes.Get().VideoStudioApp().PROGRESS_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Cancelled"] = true });

    // A missing step counts as RENDERING. The name is upper-cased before being checked against
    // RenderSteps.Worker.
    var step = (Blank(input.Step) ?? "RENDERING").ToUpperInvariant();
    if (!RenderSteps.Worker.Contains(step)) throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Step");
    // Omitted counts keep the stored values; negative ones become 0.
    var framesTotal = Math.Max(input.FramesTotal ?? Int(job, "FramesTotal"), 0);
    var framesDone  = Math.Max(input.FramesDone  ?? Int(job, "FramesDone"),  0);
    // With a known total, done is capped at it, e.g. 1300 of 1200 becomes 1200.
    if (framesTotal > 0) framesDone = Math.Min(framesDone, framesTotal);
    // An explicit Progress wins. Otherwise it comes from frames in long arithmetic so framesDone *
    // 100 cannot overflow, e.g. 450 of 1200 gives 37. The cap of 99 leaves 100 to completion.
    var progress = Math.Clamp(input.Progress ?? (framesTotal > 0 ? (int)(framesDone * 100L / framesTotal) : Int(job, "Progress")), 0, 99);
    var lease = DateTime.UtcNow.Add(RenderRules.Lease);
    await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", RowId(job), new Dictionary<string, object?>
    {
      ["Step"] = step, ["FramesDone"] = framesDone, ["FramesTotal"] = framesTotal,
      ["Progress"] = progress, ["LeaseUntil"] = lease
    });

    job = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", RowId(job));
    await Publish(job);
    return SuccessCodes.Get().VideoStudioApp().PROGRESS_SAVED.GetAPIResult(new Dictionary<string, object?>
    {
      ["Cancelled"] = false, ["LeaseUntil"] = lease
    });
  });

  /// <summary>
  /// Stores the worker's output and an optional poster, then marks the job DONE. Only the holder of
  /// a RENDERING job gets past HeldJob.
  /// </summary>
  public Task<APIResult> CompleteRenderJob(object? obj) => Run("CompleteRenderJob", async () =>
  {
    var workerUser = await RequireUser();
    var input = VideoStudioJson.Read<CompleteRenderJobModel>(obj) ?? new();
    var job = await HeldJob(input.JobId, input.Worker);
    var jobId = RowId(job);
    // A job without a Kind is treated as an export.
    var kind  = Text(job, "Kind") ?? "FINAL";

    byte[] output;
    if (!string.IsNullOrWhiteSpace(input.OutputBase64))
      output = DecodeBase64(input.OutputBase64, "OutputBase64");
    else throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, "OutputBase64");
    // RenderRules.OutputMaxBytes is the "200 MB" in the message, measured on the decoded bytes.
    if (output.Length > RenderRules.OutputMaxBytes) throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_TOO_LARGE, "200 MB");

    // A still must be a PNG or JPEG and every other render an MP4; the bytes decide, not the worker.
    var isMp4 = output.Length >= 12 && Encoding.ASCII.GetString(output, 4, 4) == "ftyp"; // 12 = smallest acceptable box, ftyp + brand
    var info  = isMp4 ? null : Sniff(output);
    // An MP4 sent for a still has no sniff info and is rejected. A PNG sent for a draft or export
    // is rejected as not MP4.
    if (kind == "STILL" ? info is not { Kind: "IMAGE" } : !isMp4)
      throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_FORMAT_NOT_SUPPORTED, kind == "STILL" ? "a still is a PNG or JPEG" : "a render is an MP4");

    // info is non-null here: a non-MP4 only passes the check above as a still whose bytes sniffed
    // as an image.
    var outputKey = await StoreObject(output, isMp4 ? "video/mp4" : info!.MimeType, GuidOf(job, "Project"), null, "Renders");

    string posterKey;
    // A poster, when sent, must itself be an image. A video without one stores no PosterKey,
    // because the empty key becomes null below.
    if (!string.IsNullOrWhiteSpace(input.PosterBase64))
    {
      var poster = DecodeBase64(input.PosterBase64, "PosterBase64");
      var posterInfo = Sniff(poster);
      if (posterInfo is not { Kind: "IMAGE" }) throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_FORMAT_NOT_SUPPORTED, "PosterBase64");
      posterKey = await StoreObject(poster, posterInfo.MimeType, GuidOf(job, "Project"), null, "Renders");
    }
    else posterKey = isMp4 ? "" : outputKey; // a still is its own poster

    // FramesDone takes the stored FramesTotal, whatever the last progress report said.
    await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId, new Dictionary<string, object?>
    {
      ["Status"]            = "DONE",
      ["Step"]              = null,
      ["Progress"]          = 100,
      ["OutputKey"]         = outputKey,
      ["PosterKey"]         = posterKey.Length == 0 ? null : posterKey,
      ["OutputSizeBytes"]   = output.Length,
      ["FramesDone"]        = Int(job, "FramesTotal"),
      ["DurationSeconds"]   = input.DurationSeconds is null ? null : Sec(input.DurationSeconds.Value),
      ["LogTail"]           = Tail(input.LogTail),
      ["FinishedAt"]        = DateTime.UtcNow,
      ["LeaseUntil"]        = null,
      ["Error"]             = null
    });
    // A still never becomes the project's LastRender; only video renders do.
    if (kind != "STILL" && GuidOf(job, "Project") is { } projectId)
      await Update("HWS_APP_VIDEO_STUDIO_PROJECTS", projectId, new Dictionary<string, object?> { ["LastRender"] = jobId });

    // Only an export is a milestone; a preview or a poster would double the history.
    if (kind == "FINAL")
      await Audit(GuidOf(job, "Project"), "RENDER", jobId, "RENDER_COMPLETED", new { Status = "RENDERING" }, new { Status = "DONE", SizeBytes = output.Length }, workerUser);

    job = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
    await Publish(job);
    return SuccessCodes.Get().VideoStudioApp().RENDER_COMPLETED.GetAPIResult(await RenderView(job));
  });

  public Task<APIResult> FailRenderJob(object? obj) => Run("FailRenderJob", async () =>
  {
    var workerUser = await RequireUser();
    var input = VideoStudioJson.Read<FailRenderJobModel>(obj) ?? new();
    var job = await HeldJob(input.JobId, input.Worker);
    var jobId = RowId(job);
    // The reported message is scrubbed, and a blank one gets a generic text.
    var error = Scrub(Blank(input.Error)) ?? "The worker reported a failure";
    var step  = Blank(input.Step)?.ToUpperInvariant();

    // A worker that died is requeued while attempts remain; a worker that reported a bad project is not.
    var retry = input.Retryable == true && Int(job, "Attempts") < RenderRules.MaxAttempts;
    // Attempts was raised at claim, so a retryable failure requeues at 1 or 2 attempts and the
    // third is final. Requeuing clears Worker and the lease, so the old worker no longer holds the
    // job. A final failure keeps the reported step, or else the last stored one.
    await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId, retry
      ? new Dictionary<string, object?> { ["Status"] = "QUEUED", ["Step"] = "READY", ["Worker"] = null, ["LeaseUntil"] = null, ["Error"] = error, ["LogTail"] = Tail(input.LogTail), ["Progress"] = 0, ["NextRetryAt"] = DateTime.UtcNow }
      : new Dictionary<string, object?> { ["Status"] = "FAILED",  ["Step"] = step ?? Text(job, "Step"), ["Error"] = error, ["LogTail"] = Tail(input.LogTail), ["FinishedAt"] = DateTime.UtcNow, ["LeaseUntil"] = null });

    // Only a final failure of an export is audited; a requeue is not a milestone.
    if (!retry && Text(job, "Kind") == "FINAL")
      await Audit(GuidOf(job, "Project"), "RENDER", jobId, "RENDER_FAILED", new { Status = "RENDERING" }, new { Status = "FAILED", Step = step, Error = error }, workerUser);

    var after = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
    await Publish(after);
    return SuccessCodes.Get().VideoStudioApp().RENDER_FAILURE_SAVED.GetAPIResult(new Dictionary<string, object?>
    {
      ["Id"] = jobId, ["Status"] = Text(after, "Status"), ["Requeued"] = retry
    });
  });

  /// <summary>
  /// Resolves a job a worker asserts it holds. Anyone with a key could otherwise complete a job
  /// someone else is rendering, so the claimed worker's name must match and the job must be rendering.
  /// </summary>
  private async Task<Dictionary<string, object?>> HeldJob(string? jobId, string? worker, bool allowCancelled = false)
  {
    var id  = ParseId(jobId, "JobId");
    var job = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", id) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "JobId");
    var status = Text(job, "Status") ?? "";
    // Worker names compare ordinally, so case matters.
    bool mine = string.Equals(Text(job, "Worker"), Blank(worker), StringComparison.Ordinal);
    // Passes for a RENDERING job held by this worker or, with allowCancelled, a CANCELLED one it
    // held. The error carries the actual status.
    if (!(allowCancelled && status == "CANCELLED" && mine) && (status != "RENDERING" || !mine))
      throw Fail(ErrorCodes.Get().VideoStudioApp().JOB_NOT_HELD, status);
    return job;
  }

  /// <summary>
  /// Keeps only the last 8000 characters, e.g. a 12000-character log keeps characters 4000 to
  /// 11999. Blank logs store null, and scrubbing runs after trimming.
  /// </summary>
  private static string? Tail(string? log)
  {
    if (string.IsNullOrWhiteSpace(log)) return null;
    return Scrub(log.Length <= 8000 ? log : log[^8000..]);
  }
}
