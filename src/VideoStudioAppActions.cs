/*
 * Keeps render jobs moving and the application's database schema current. SubscribeRenders checks
 * that a caller may follow a render or project topic. SweepRenders runs one pass at a time: it
 * calls RunVoiceStep for queued jobs waiting on voices, then requeues or fails RENDERING jobs
 * whose lease has run out, sending each changed row to realtime clients through Publish.
 * StartSchemaUpgrade starts one background loop that waits for workspace setup and then calls
 * EnsureSchema. EnsureSchema shares a single AddMissingSchema task among callers; that task
 * creates missing collections in install order and then adds missing columns to the collections
 * that already existed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Models;

namespace Dorravel.Workspace.App.VideoStudio
{
    public partial class VideoStudioApp
    {
        /// <summary>
        /// Checks a subscription request and returns the topic unchanged in a SUBSCRIBED result,
        /// once the topic is valid and the caller passes the project check.
        /// </summary>
        public Task<APIResult> SubscribeRenders(object? obj)
        {
            return Run("SubscribeRenders", async () =>
            {
                // With no readable input, an empty model is used, so Topic is null and becomes "",
                // which the separator check then rejects.
                var input = VideoStudioJson.Read<SubscribeModel>(obj) ?? new SubscribeModel();
                var userId = await RequireUser();
                var topic = input.Topic?.Trim() ?? "";

                // A topic is "<scope>:<id>" where <scope> is the entity the id
                // refers to. The caller must be a member of the enclosing project,
                // whichever scope it asks about.
                var separator = topic.IndexOf(':');
                // A result of -1 (no colon) or 0 (empty scope, as in ":abc") is rejected, as is
                // any text after the colon that is not a Guid. For "render:" followed by a Guid,
                // the scope is "render" and scopeId is that Guid.
                if (separator <= 0 || !Guid.TryParse(topic[(separator + 1)..], out var scopeId))
                {
                    throw Fail(ErrorCodes.Get().VideoStudioApp().TOPIC_NOT_VALID, topic);
                }

                var scope = topic[..separator];
                Guid projectId;
                // The match is case-sensitive, so "Project:..." reaches the default branch and is
                // rejected.
                switch (scope)
                {
                    case "project":
                        projectId = scopeId;
                        break;
                    case "render":
                        // A render id must name an existing job row; otherwise the topic is
                        // reported as not found.
                        var render = await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", scopeId) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, topic);
                        // A job row with no Project value gives Guid.Empty, and the membership
                        // check below then decides the outcome.
                        projectId = GuidOf(render, "Project") ?? Guid.Empty;
                        break;
                    default:
                        throw Fail(ErrorCodes.Get().VideoStudioApp().TOPIC_NOT_VALID, topic);
                }

                // The check is made with manage set to false, whatever the scope.
                await RequireProject(projectId, userId, manage: false);
                return SuccessCodes.Get().VideoStudioApp().SUBSCRIBED.GetAPIResult(new Dictionary<string, object?>
                {
                    ["Topic"] = topic
                });
            });
        }

        // ------------------------------------------------------------------
        // The scheduler's voice step.
        // Synthesises what the project's phrases still need, within a budget.
        // Returns the row in its new state; the step advances (Step -> READY)
        // only when every phrase that needs a voice became one.
        // ------------------------------------------------------------------

        private async Task<Dictionary<string, object?>> RunVoiceStep(Dictionary<string, object?> job, TimeSpan budget)
        {
            // The job row is read once at the start. Every write below goes to this id, and the
            // row is read again before it is returned.
            var jobId = RowId(job);
            var project = await SystemProject(GuidOf(job, "Project") ?? Guid.Empty);
            // A job with no snapshot gets an empty one. The step still runs and writes it back.
            var snapshot = VideoStudioJson.Get(job, "Snapshot") as Dictionary<string, object?> ?? new Dictionary<string, object?>();

            var audio = snapshot.GetValueOrDefault("audio") as Dictionary<string, object?>;
            // This is the same list object that sits inside the snapshot. Changes made to its
            // entries below are therefore saved when the snapshot is serialized. A missing list
            // means nothing needs a voice, so the step goes straight to READY.
            var voice = audio?.GetValueOrDefault("voice") as List<object?> ?? new List<object?>();
            // Assets this step synthesises are recorded in the snapshot.
            var assets = snapshot.GetValueOrDefault("assets") as Dictionary<string, object?> ?? new Dictionary<string, object?>();
            // This puts a newly created assets map into the snapshot, so it is serialized along
            // with the entries.
            snapshot["assets"] = assets;
            var projectVoice = await ProjectVoice(project);
            // The clock runs for the whole loop. The budget is checked only before each synthesis,
            // so a line that has started always finishes, and the step can run past the budget by
            // up to one synthesis.
            var clock = Stopwatch.StartNew();
            var complete = true;
            try
            {
                // List items that are not dictionaries are skipped. They never hold back
                // completion.
                foreach (var entry in voice.OfType<Dictionary<string, object?>>())
                {
                    // Lines that already have an asset are skipped. A later pass after a timeout
                    // or a transient failure therefore starts from the first unvoiced line.
                    if (entry.GetValueOrDefault("assetId") != null)
                    {
                        continue;
                    }
                    // When time runs out, the snapshot with the lines voiced so far is saved. Step
                    // stays unchanged, so a later sweep picks the job up again.
                    if (clock.Elapsed > budget)
                    {
                        complete = false;
                        break;
                    }
                    var (assetId, seconds) = await EnsureLineAudio(entry, project, projectVoice);
                    entry["assetId"] = assetId.ToString();
                    // The duration is written next to the asset id, so the entry holds both once
                    // it is voiced.
                    entry["duration"] = Sec(seconds);
                    var row = await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", assetId);
                    // The asset is recorded under its id in the snapshot's assets map, as AUDIO
                    // with the format stored on its asset row.
                    assets[assetId.ToString()] = new Dictionary<string, object?>
                    {
                        ["kind"] = "AUDIO",
                        ["format"] = Text(row, "Format")
                    };
                }
            }
            catch (Exception exception)
            {
                // A failure is retried after a delay; a fatal one, or the last
                // attempt, fails the job.
                complete = false;
                var reason = FailureReason(exception);
                // Attempts is counted from the stored row, so it grows across sweeps. If the limit
                // were 3, a row with Attempts 2 would reach 3 here and the job would fail.
                var attempts = Int(job, "Attempts", 0) + 1;
                var fatal = attempts >= VoiceRules.Attempts || IsFatalVoiceError(exception);
                _logger.LogWarning("[VideoStudio] Voice step of render {Job} failed ({Attempt}/{Max}): {Reason}", jobId, attempts, VoiceRules.Attempts, reason);
                // The snapshot is saved on failure too, so lines voiced before the exception keep
                // their assets. NextRetryAt is set only when another try will follow.
                var failure = new Dictionary<string, object?>
                {
                    ["Snapshot"] = VideoStudioJson.Serialize(snapshot),
                    ["Attempts"] = attempts,
                    ["Error"] = reason,
                    ["NextRetryAt"] = fatal ? null : (object?)DateTime.UtcNow.Add(RenderRules.VoiceRetryDelay)
                };
                // A non-fatal failure leaves Status as it was. The sweep skips the job until
                // NextRetryAt has passed.
                if (fatal)
                {
                    failure["Status"] = "FAILED";
                    failure["FinishedAt"] = DateTime.UtcNow;
                }
                await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId, failure);
                return await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
            }

            var patch = new Dictionary<string, object?>
            {
                ["Snapshot"] = VideoStudioJson.Serialize(snapshot)
            };
            // On success, Attempts, Error and NextRetryAt are cleared, so the job moves to the
            // READY step without earlier failures recorded on it.
            if (complete)
            {
                patch["Step"] = "READY";
                patch["Attempts"] = 0;
                patch["Error"] = null;
                patch["NextRetryAt"] = null;
            }
            await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId, patch);
            return await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", jobId);
        }

        // ------------------------------------------------------------------
        // Render progress, seen from outside.
        // ------------------------------------------------------------------

        private static string NormalizeRenderKind(string? kind)
        {
            // A null kind means FINAL. The value is trimmed and upper-cased before the check, so "
            // final " becomes "FINAL".
            var normalized = (kind ?? "FINAL").Trim().ToUpperInvariant();
            // Any value not in RenderKinds.All is rejected as invalid data for the Kind field.
            if (!RenderKinds.All.Contains(normalized))
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Kind");
            }
            return normalized;
        }

        /// <summary>
        /// What every client sees of a job, live or in a page: the lifecycle,
        /// not the export plumbing.
        /// </summary>
        private static Dictionary<string, object?> RenderSummary(Dictionary<string, object?> job)
        {
            // Publish builds on this smaller record; RenderView has its own, larger field list.
            return new Dictionary<string, object?>
            {
                ["Id"] = RowId(job),
                ["Kind"] = Text(job, "Kind"),
                ["Status"] = Text(job, "Status"),
                ["Step"] = Text(job, "Step"),
                ["Progress"] = Int(job, "Progress", 0),
                ["FinishedAt"] = Date(job, "FinishedAt")
            };
        }

        /// <summary>
        /// A record of what a client may see about a render.
        /// </summary>
        private async Task<Dictionary<string, object?>> RenderView(Dictionary<string, object?> job)
        {
            // A missing status becomes "". Status is compared case-sensitively below, so only an
            // exact "DONE" counts as finished.
            var status = Text(job, "Status") ?? "";
            var done = status == "DONE";
            // Several fields appear only in the status where they apply: NextRetryAt while QUEUED,
            // LogTail once FAILED, and output URLs and media ids once DONE.
            return new Dictionary<string, object?>
            {
                ["Id"] = RowId(job),
                ["ProjectId"] = GuidOf(job, "Project"),
                ["Kind"] = Text(job, "Kind"),
                ["Status"] = status,
                ["Step"] = Text(job, "Step"),
                ["Progress"] = Int(job, "Progress", 0),
                ["FramesDone"] = Int(job, "FramesDone", 0),
                ["FramesTotal"] = Int(job, "FramesTotal", 0),
                ["StillAt"] = VideoStudioJson.Get(job, "StillAt") != null ? Num(job, "StillAt", 0) : null,
                ["ProjectVersion"] = Int(job, "ProjectVersion", 0),
                ["Attempts"] = Int(job, "Attempts", 0),
                ["NextRetryAt"] = status == "QUEUED" ? Date(job, "NextRetryAt") : null,
                ["Error"] = Text(job, "Error"),
                ["LogTail"] = status == "FAILED" ? Text(job, "LogTail") : null,
                ["RequestedBy"] = GuidOf(job, "RequestedBy"),
                ["CreatedOn"] = Date(job, "CreatedOn"),
                ["StartedAt"] = Date(job, "StartedAt"),
                ["FinishedAt"] = Date(job, "FinishedAt"),
                ["DurationSeconds"] = VideoStudioJson.Get(job, "DurationSeconds") != null ? Num(job, "DurationSeconds", 0) : null,
                ["OutputSizeBytes"] = VideoStudioJson.ToLong(VideoStudioJson.Get(job, "OutputSizeBytes"), 0),
                ["OutputUrl"] = done ? await TryMintUrl(Text(job, "OutputKey")) : null,
                ["PosterUrl"] = done ? await TryMintUrl(Text(job, "PosterKey")) : null,
                ["OutputMediaId"] = done ? Text(job, "OutputKey") : null,
                ["PosterMediaId"] = done ? Text(job, "PosterKey") : null
            };
        }

        // ------------------------------------------------------------------
        // Publishing render state.
        // ------------------------------------------------------------------

        private async Task Publish(Dictionary<string, object?> job)
        {
            // The payload is the summary plus the project, frame counts and error, a lighter form
            // than RenderView.
            var payload = RenderSummary(job);
            payload["ProjectId"] = GuidOf(job, "Project");
            payload["FramesDone"] = Int(job, "FramesDone", 0);
            payload["FramesTotal"] = Int(job, "FramesTotal", 0);
            payload["Error"] = Text(job, "Error");

            // Pushed to the render's and the project's topics, within the
            // job's organization when it has one.
            try
            {
                var organizationId = GuidOf(job, "Organization");
                // With an organization, both publishes go through the organization-scoped call.
                // Without one, they go through the plain call. In both cases the project topic is
                // skipped when the row has no project.
                if (organizationId.HasValue)
                {
                    var orgId = organizationId.Value;
                    await _componentContext.Realtime.PublishToOrganizationAsync(orgId, RealtimeTopics.Render(RowId(job)), payload);
                    var projectId = GuidOf(job, "Project");
                    if (projectId.HasValue)
                    {
                        await _componentContext.Realtime.PublishToOrganizationAsync(orgId, RealtimeTopics.Project(projectId.Value), payload);
                    }
                }
                else
                {
                    await _componentContext.Realtime.PublishAsync(RealtimeTopics.Render(RowId(job)), payload);
                    var projectId = GuidOf(job, "Project");
                    if (projectId.HasValue)
                    {
                        await _componentContext.Realtime.PublishAsync(RealtimeTopics.Project(projectId.Value), payload);
                    }
                }
            }
            catch (Exception exception)
            {
                // A publish failure is logged at debug level and swallowed, so a realtime outage
                // cannot fail a sweep or a voice step.
                _logger.LogDebug("[VideoStudio] Realtime publish for render {Job} failed: {Message}", RowId(job), exception.Message);
            }
        }

        /// <summary>
        /// Requeues renders whose worker stopped renewing its lease, and
        /// synthesises a bounded number of queued voice steps.
        /// </summary>
        private async Task<Dictionary<string, object?>> SweepRenders(int maxVoiced)
        {
            // A zero timeout means a sweep that starts while another is running returns Skipped at
            // once instead of waiting.
            if (!await SweepGate.WaitAsync(0))
            {
                return new Dictionary<string, object?> { ["Skipped"] = true };
            }
            try
            {
                var voiced = 0;
                var requeued = 0;
                var failed = 0;

                // Only jobs that are queued and still at the VOICE step are candidates for
                // synthesis.
                var waiting = await Query("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", conditions: new List<DatabaseQuerySearchItem>
                {
                    Eq("Status", "QUEUED"),
                    Eq("Step", "VOICE")
                });
                var tried = 0;
                foreach (var job in waiting)
                {
                    // Voices that failed transiently wait out their back-off.
                    var wake = Date(job, "NextRetryAt");
                    // A NextRetryAt in the future marks a job still in back-off. A job with no
                    // NextRetryAt is eligible.
                    if (wake.HasValue && wake.Value > DateTime.UtcNow)
                    {
                        continue;
                    }
                    // The maximum counts attempts, not renders that worked through
                    // voicing.
                    if (tried++ >= maxVoiced)
                    {
                        break;
                    }
                    // Each job gets its own 45-second budget, so voice work in one sweep can take
                    // about maxVoiced times that, plus any overrun.
                    var voicedRow = await RunVoiceStep(job, TimeSpan.FromSeconds(45));
                    // Only jobs that reached READY are counted. A job stopped by its budget or by
                    // a failure is still published.
                    if (Text(voicedRow, "Step") == "READY")
                    {
                        voiced++;
                    }
                    await Publish(voicedRow);
                }

                var rendering = await Query("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", conditions: new List<DatabaseQuerySearchItem>
                {
                    Eq("Status", "RENDERING")
                });
                foreach (var job in rendering)
                {
                    var lease = Date(job, "LeaseUntil");
                    // A lease still in the future means the worker is alive. A missing lease
                    // counts as expired.
                    if (lease.HasValue && lease.Value > DateTime.UtcNow)
                    {
                        continue;
                    }

                    // Three attempts and the render is failed, not retried forever.
                    var giveUp = Int(job, "Attempts", 0) >= RenderRules.MaxAttempts;
                    Dictionary<string, object?> patch;
                    // A requeued job goes back to Step READY, because it had left the voice step
                    // to be rendering. NextRetryAt is set to now, so it is eligible at once.
                    // Attempts is not changed.
                    if (!giveUp)
                    {
                        // Back in the queue with no back-off.
                        patch = new Dictionary<string, object?>
                        {
                            ["Status"] = "QUEUED",
                            ["Step"] = "READY",
                            ["Worker"] = null,
                            ["LeaseUntil"] = null,
                            ["Progress"] = 0,
                            ["NextRetryAt"] = DateTime.UtcNow
                        };
                    }
                    else
                    {
                        patch = new Dictionary<string, object?>
                        {
                            ["Status"] = "FAILED",
                            ["Error"] = "The worker stopped reporting progress",
                            ["FinishedAt"] = DateTime.UtcNow,
                            ["LeaseUntil"] = null
                        };
                    }
                    await Update("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", RowId(job), patch);
                    // Worker is read from the row as it was before the update, so the log names
                    // the worker that was lost.
                    _logger.LogWarning("[VideoStudio] Render {Job} lost its worker {Worker}; {Outcome}",
                        RowId(job), Text(job, "Worker"), giveUp ? "failed" : "back in the queue");
                    if (giveUp) failed++; else requeued++;
                    // The row is read again so that clients receive the patched state.
                    await Publish(await FindRow("HWS_APP_VIDEO_STUDIO_RENDER_JOBS", RowId(job)));
                }

                return new Dictionary<string, object?> { ["Voiced"] = voiced, ["Requeued"] = requeued, ["Failed"] = failed };
            }
            finally
            {
                // The gate is released even when a step throws. The exception still reaches the
                // caller.
                SweepGate.Release();
            }
        }

        // ------------------------------------------------------------------
        // Schema evolution.
        //
        // Collections missing from the install are created from their
        // definition files, and columns missing from existing collections are
        // added. Every step is idempotent: an existing collection or column
        // is left as it is.
        // ------------------------------------------------------------------

        private void StartSchemaUpgrade()
        {
            // Only the first call starts the loop. The flag is never reset, so each instance runs
            // the loop at most once.
            if (Interlocked.Exchange(ref _schemaUpgradeStarted, 1) == 1)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                // Work is delayed for ten seconds after starting, before setup is first checked.
                await Task.Delay(TimeSpan.FromSeconds(10));
                var waitLogged = false;
                while (true)
                {
                    // The upgrade waits, polling, until the workspace's
                    // first-time setup has finished.
                    if (!await IsWorkspaceSetUp())
                    {
                        // The wait is logged only once, however many polls follow.
                        if (!waitLogged)
                        {
                            _logger.LogInformation("[VideoStudio] Workspace setup is running; the schema upgrade waits until it finishes");
                            waitLogged = true;
                        }
                        await Task.Delay(SetupPoll);
                        continue;
                    }
                    // A true result ends the loop. A false one waits and tries again.
                    if (await EnsureSchema())
                    {
                        _logger.LogInformation("[VideoStudio] Schema is up to date");
                        return;
                    }
                    // The delay is longer than SchemaRetry, so by the next call the retry window
                    // has passed. EnsureSchema then starts a new attempt instead of handing back
                    // the same failed task.
                    await Task.Delay(SchemaRetry + TimeSpan.FromSeconds(5));
                }
            });
        }

        /// <summary>
        /// The one schema upgrade in flight, sharing its outcome among the
        /// callers that arrive while it runs. A failed upgrade is attempted
        /// again only once the retry window has passed.
        /// </summary>
        private Task<bool> EnsureSchema()
        {
            lock (SchemaLock)
            {
                // A task counts as failed only after it has completed with false. A task that is
                // still running is shared, and a successful one is returned from then on.
                var failed = _schemaEnsured != null && _schemaEnsured.IsCompleted && !_schemaEnsured.Result;
                if (_schemaEnsured == null || (failed && DateTime.UtcNow - _schemaTriedAt > SchemaRetry))
                {
                    // The time is taken when an attempt starts, so the retry window is measured
                    // from the start of the attempt, not from its failure.
                    _schemaTriedAt = DateTime.UtcNow;
                    _schemaEnsured = AddMissingSchema();
                }
                return _schemaEnsured;
            }
        }

        /// <summary>
        /// Whether the workspace's first-time setup has completed: any answer
        /// from Core other than HWS_NOT_INITIALIZED counts as set up.
        /// </summary>
        private async Task<bool> IsWorkspaceSetUp()
        {
            try
            {
                var hello = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Actions.Get().Core().IsInitialized
                });
                // Success, or any error code other than HWS_NOT_INITIALIZED, counts as set up.
                return hello.Success || hello.ErrorCode != ErrorCodes.Get().Core().HWS_NOT_INITIALIZED.Code;
            }
            catch (Exception exception)
            {
                // An old Core without the action and an unreachable gateway
                // both land here. Waiting on an answer that cannot arrive
                // would hold the upgrade back forever, so the attempt is made.
                _logger.LogWarning("[VideoStudio] Could not ask Core whether the workspace is set up: {Message}", exception.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns false when setup has not run, when any collection could not be created, when any
        /// column could not be added, or when an exception occurs. EnsureSchema then treats the
        /// attempt as failed.
        /// </summary>
        private async Task<bool> AddMissingSchema()
        {
            var ok = true;
            try
            {
                // Never against a workspace whose first-time setup has not run
                // yet.
                if (!await IsWorkspaceSetUp())
                {
                    return false;
                }

                // Names are compared case-insensitively, so a collection created here is excluded
                // from the column pass whatever case InstallOrder uses.
                var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var collection in VideoStudioCollections.InstallOrder)
                {
                    var (result, isCreatedHere) = await CreateCollectionIfMissing(collection);
                    if (!result.Success)
                    {
                        _logger.LogWarning("[VideoStudio] Could not create {Collection}: {Message} {Detail}", collection, result.Message, result.AdditionalErrorInformation);
                        ok = false;
                        // The loop goes on after a failure, so every collection that cannot be
                        // created is logged in the same pass.
                        continue;
                    }
                    if (isCreatedHere)
                    {
                        created.Add(collection);
                        _logger.LogInformation("[VideoStudio] Created collection {Collection}", collection);
                    }
                }
                // Columns are not touched while any collection is missing. The next attempt starts
                // again from creation.
                if (!ok)
                {
                    return false;
                }

                // Collections created just now already got every column.
                foreach (var collection in VideoStudioCollections.InstallOrder.Where(c => !created.Contains(c)))
                {
                    // Each collection is tried even after one fails, and the overall result
                    // reflects any failure.
                    if (!await AddMissingColumns(collection))
                    {
                        ok = false;
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "[VideoStudio] Updating the schema failed");
                return false;
            }
            return ok;
        }

        /// <summary>
        /// The same success result reports both a collection that already existed and one created
        /// here.
        /// </summary>
        private static APIResult Done()
        {
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// Creates one of this application's collections from its declared
        /// definition file, once. An existing collection is left as it is.
        /// </summary>
        private async Task<(APIResult Result, bool CreatedHere)> CreateCollectionIfMissing(string collection)
        {
            // A one-row read serves as an existence probe.
            var existence = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = new List<DatabaseQuerySearchItem>(),
                    SelectSettings = new SelectSettings { PageSize = 1 }
                }
            });
            // A read that succeeds, or that fails only with NO_DATA_FOUND (an empty collection),
            // means the collection exists. Any other error leads to an attempt to create it.
            if (existence.Success || existence.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            {
                return (Done(), false);
            }

            // The definition file is found by adding ".json" to the collection name.
            var definition = _componentContext.Storage.ReadFileFromInstallation(collection + ".json");
            var created = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
            });
            // An already-exists answer, for example when another caller created the collection
            // after the probe, is tolerated, and registration goes ahead.
            if (!created.Success && !AlreadyExists(created))
            {
                return (created, false);
            }

            var information = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                Data = new InsertCollectionInformationModel { CollectionDefinition = definition }
            });
            // CreatedHere is true only when this call's create succeeded. A collection that turned
            // out to exist already therefore still gets its columns checked. A failed registration
            // is returned as the result.
            return information.Success || AlreadyExists(information) ? (Done(), created.Success) : (information, false);
        }

        /// <summary>
        /// Brings a collection's columns up to its declared fields: one probe
        /// read for what already exists, then each missing field added.
        /// </summary>
        private async Task<bool> AddMissingColumns(string collection)
        {
            // A collection with no declared attributes has nothing to add and counts as up to
            // date.
            var attributes = DefinitionAttributes(collection);
            if (attributes.Count == 0)
            {
                return true;
            }

            // This stays null when the probe fails or the collection has no rows. Every declared
            // attribute is then passed to AddColumnIfMissing.
            HashSet<string>? existing = null;
            var probe = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = new List<DatabaseQuerySearchItem>(),
                    SelectSettings = new SelectSettings { PageSize = 1 }
                }
            });
            if (probe.Success)
            {
                var row = VideoStudioJson.Rows(probe.Data).FirstOrDefault();
                if (row != null)
                {
                    // Column names are taken from the keys of one row and compared
                    // case-insensitively.
                    existing = new HashSet<string>(row.Keys, StringComparer.OrdinalIgnoreCase);
                }
            }

            var ok = true;
            foreach (var attribute in attributes.Where(a => existing == null || !existing.Contains(a.Name)))
            {
                var result = await AddColumnIfMissing(collection, attribute);
                if (!result.Success)
                {
                    _logger.LogWarning("[VideoStudio] Could not add {Collection}.{Column}: {Message} {Detail}", collection, attribute.Name, result.Message, result.AdditionalErrorInformation);
                    ok = false;
                }
                else if (existing != null)
                {
                    // This is logged only when the probe row showed the column was absent. Without
                    // a row, no per-column message is written.
                    _logger.LogInformation("[VideoStudio] Added column {Collection}.{Column}", collection, attribute.Name);
                }
            }
            return ok;
        }
    }
}
