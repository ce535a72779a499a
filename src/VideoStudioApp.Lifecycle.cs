/*
 * Merges brand kit colours and fonts into stored palette and typography lists, and rewrites kit
 * font references when assets are copied. It also covers the app's lifecycle: loading, installing
 * and uninstalling collections, and registering two recurring background jobs with retry. Both the
 * constructor and Load call StartSchemaUpgrade and StartJobRegistration, and an interlocked flag
 * lets job registration start only once. Request handlers go through Run, which waits a bounded
 * time for EnsureSchema and then runs the body. Run turns VideoStudioResultException (built by
 * Fail and Db) and platform exceptions into APIResults via SafeResult, which strips provider
 * detail that lacks the app's own message prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Authentication;
using Dorravel.Workspace.Abstractions.Providers.BackgroundJobs;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dorravel.Workspace.App.VideoStudio
{
    public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
    {
        // ---------------------------------------------------------------
        // Brand kit values
        // ---------------------------------------------------------------

        private static string PaletteWithColors(object storedPalette, Dictionary<string, string> colors)
        {
            // Anything that is not a List<object> yields null, so the caller gets no palette JSON
            // at all rather than one built only from the new colours.
            if (storedPalette is not List<object> stored)
            {
                return null;
            }

            // Each entry is copied into a new dictionary so that setting "hex" below never changes
            // the stored objects, and elements that are not dictionaries are dropped.
            var palette = stored.OfType<Dictionary<string, object>>()
                .Select(entry => new Dictionary<string, object>(entry))
                .ToList();
            foreach (var (role, hex) in colors)
            {
                // Entries are matched by "role", and only the first match is updated. For example,
                // the stored list [{role:"primary",hex:"#111"}] with colours {primary:"#222",
                // accent:"#333"} ends with primary at "#222" plus an appended
                // {name:"accent",hex:"#333",role:"accent"}.
                var existing = palette.FirstOrDefault(entry => entry.GetValueOrDefault("role") as string == role);
                if (existing != null)
                {
                    existing["hex"] = hex;
                }
                else
                {
                    palette.Add(new Dictionary<string, object>
                    {
                        ["name"] = role,
                        ["hex"] = hex,
                        ["role"] = role,
                    });
                }
            }
            return VideoStudioJson.Serialize(palette);
        }

        private static string TypographyWithFonts(object storedTypography, Dictionary<string, string> fonts)
        {
            if (storedTypography is not List<object> stored)
            {
                return null;
            }

            // As with the palette, entries are copied so the stored typography objects stay
            // unchanged.
            var typography = stored.OfType<Dictionary<string, object>>()
                .Select(entry => new Dictionary<string, object>(entry))
                .ToList();
            // For each (role, fontKey) pair in TypeRoleFonts, a role is skipped if the chosen font
            // is missing from fonts or no typography entry has that key. Unlike the palette, no
            // entries are ever added here.
            foreach (var (role, fontKey) in TypeRoleFonts)
            {
                var font = fonts.GetValueOrDefault(fontKey);
                if (font == null)
                {
                    continue;
                }

                var entry = typography.FirstOrDefault(e => e.GetValueOrDefault("key") as string == role);
                if (entry == null)
                {
                    continue;
                }

                // Kit fonts are referenced whole; library fonts are written as family-weight.
                if (font.StartsWith("asset:", StringComparison.Ordinal))
                {
                    entry["family"] = font;
                }
                else
                {
                    // The font is split at its first dash, so "Inter-700" gives family "Inter" and
                    // weight "700".
                    int dash = font.IndexOf('-');
                    entry["family"] = font.Substring(0, dash);
                    entry["weight"] = font.Substring(dash + 1);
                }
            }
            return VideoStudioJson.Serialize(typography);
        }

        /// <summary>
        /// True only for strings of the form "asset:&lt;guid&gt;" whose guid parses and is in
        /// kitFonts; any other name gives false.
        /// </summary>
        private static bool IsKitFont(string name, ISet<Guid> kitFonts)
        {
            return name.StartsWith("asset:", StringComparison.Ordinal)
                && Guid.TryParse(name.Substring("asset:".Length), out var id)
                && kitFonts.Contains(id);
        }

        /// <summary>
        /// A null kit id gives an empty set, so IsKitFont returns false for every name.
        /// </summary>
        private async Task<HashSet<Guid>> KitFontIds(Guid? brandKitId)
        {
            if (brandKitId == null)
            {
                return new HashSet<Guid>();
            }

            // Fetches the asset rows whose BrandKit matches the kit (Eq compares
            // case-insensitively), then keeps only rows with Kind "FONT" and collects their ids
            // through RowId.
            var rows = await Query("HWS_APP_VIDEO_STUDIO_ASSETS",
                new List<DatabaseQuerySearchItem> { Eq("BrandKit", brandKitId.Value) }, null);
            return rows.Where(row => Text(row, "Kind") == "FONT").Select(RowId).ToHashSet();
        }

        /// <summary>
        /// Recursively walks a parsed JSON-like tree of dictionaries, lists and scalars.
        /// Dictionaries and lists come back as new objects rather than being changed in place. For
        /// example, {"family":"asset:A"} with the map A→B returns a new {"family":"asset:B"}.
        /// </summary>
        private static object RemapKitFonts(object value, Dictionary<Guid, Guid> assetMap)
        {
            switch (value)
            {
                // This case applies only when the string parses as "asset:<guid>" and the guid is
                // a key in assetMap; unmapped asset strings fall through to default unchanged.
                case string text when text.StartsWith("asset:", StringComparison.Ordinal)
                    && Guid.TryParse(text.Substring("asset:".Length), out var source)
                    && assetMap.TryGetValue(source, out var target):
                    return "asset:" + target;
                case Dictionary<string, object> map:
                    return map.ToDictionary(pair => pair.Key, pair => RemapKitFonts(pair.Value, assetMap));
                case List<object> list:
                    return list.Select(item => RemapKitFonts(item, assetMap)).ToList();
                default:
                    return value;
            }
        }

        /// <summary>
        /// Both a null string and the JSON literal null give an empty map. JsonSerializer throws if
        /// any value in the object is not a JSON string.
        /// </summary>
        private static Dictionary<string, string> StringMap(string json)
        {
            if (json == null)
            {
                return new Dictionary<string, string>();
            }
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// The value is trimmed first, so null, empty or whitespace-only input fails with
        /// DATA_NOT_VALID. The trimmed result must hold 1 to MaxNameLength characters, and field
        /// only names the value in the error text.
        /// </summary>
        private static string CheckName(string value, string field)
        {
            var trimmed = value?.Trim() ?? "";
            if (trimmed.Length == 0 || trimmed.Length > MaxNameLength)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID,
                    $"{field} must be 1 to {MaxNameLength} characters");
            }
            return trimmed;
        }

        /// <summary>
        /// Returns null unless item is an object holding this property as a JSON string; numbers
        /// and booleans are not converted.
        /// </summary>
        private static string StringProp(JsonElement item, string name)
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty(name, out var property)
                || property.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return property.GetString();
        }

        /// <summary>
        /// Returns null unless the property is a JSON number, which is then read as a double.
        /// </summary>
        private static double? NumberProp(JsonElement item, string name)
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty(name, out var property)
                || property.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            return property.GetDouble();
        }

        /// <summary>
        /// This code is also the prefix of both job action names and the Code passed when
        /// collection information is deleted.
        /// </summary>
        public override string GetCode()
        {
            return "HWS_APP_VIDEO_STUDIO";
        }

        public override void Load()
        {
            // The same two starters also run from the constructor, so the guard in
            // StartJobRegistration is what stops a second registration loop.
            Status = SuccessCodes.Get().DorravelWorkspace().COMPONENT_LOADED.GetAPIResult();

            StartSchemaUpgrade();
            StartJobRegistration();
        }

        /// Fire-and-forget: backoff 10s/30s/60s/… up to JobRegistrationMaxDelay — the host may
        /// come up without a database or service user, and must keep trying until the
        /// registration lands rather than leaving the workflow without its jobs.
        private void StartJobRegistration()
        {
            // Exchange sets the flag to 1 and returns its previous value, so only the first caller
            // gets through, even if two calls race.
            if (Interlocked.Exchange(ref _jobRegistrationStarted, 1) == 1)
            {
                return;
            }

            // Both cron expressions run in UTC.
            var jobs = new[]
            {
                ("HWS_APP_VIDEO_STUDIO_VOICE", GetCode() + "_RUN_VOICE_JOB", "*/5 * * * *"),
                // Every minute, independent of claim traffic.
                ("HWS_APP_VIDEO_STUDIO_RENDER_SWEEP", GetCode() + "_RUN_RENDER_SWEEP_JOB", "* * * * *"),
            };
            // The task is discarded and never awaited. The loop inside ends only when every job
            // has registered.
            _ = Task.Run(async () =>
            {
                // Tracked per job, so jobs that already registered are not retried.
                var pending = jobs.ToList();
                // attempt counts passes starting at 1, and drives both the delay and when failures
                // are logged.
                int attempt = 1;
                while (pending.Count > 0)
                {
                    // The first pass waits 10s and later passes wait 30 × (attempt − 1) seconds,
                    // capped at JobRegistrationMaxDelay. For example, pass 4 waits 90s and pass 11
                    // waits 300s unless the cap is lower.
                    await Task.Delay(attempt == 1 ? TimeSpan.FromSeconds(10) :
                        TimeSpan.FromSeconds(Math.Min(30 * (attempt - 1), JobRegistrationMaxDelay.TotalSeconds)));
                    // Every pass tries each pending job once. Failures are logged only on the
                    // fourth pass and every tenth one, so the retries don't flood the log.
                    bool logFailure = attempt == 4 || attempt % 10 == 0;
                    // Successes are collected in a separate list because removing them from
                    // pending inside the foreach would throw InvalidOperationException.
                    var registered = new List<(string, string, string)>();
                    foreach (var job in pending)
                    {
                        // TryRegisterRecurringJob catches exceptions from the action call and
                        // returns false, so one failing job does not stop the other from being
                        // tried in the same pass.
                        if (await TryRegisterRecurringJob(job.Item1, job.Item2, job.Item3, logFailure))
                        {
                            registered.Add(job);
                        }
                    }
                    // Tuples compare by value, so exactly the registered jobs leave pending, and
                    // the rest are retried on the next pass.
                    pending.RemoveAll(registered.Contains);
                    attempt++;
                }
            });
        }

        private async Task<bool> TryRegisterRecurringJob(string jobName, string action, string cron, bool logFailure)
        {
            try
            {
                // Asks the background jobs provider to schedule action on the cron expression.
                // Each run then receives Data {Mode: "JOB"}.
                var result = await _componentContext.Actions.RunAction(
                    new DorravelWorkspaceComponentActionRequest
                    {
                        Action = "HWS_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB",
                        Data = new RunReccuringBackgoundJobModel
                        {
                            JobName = jobName,
                            Cron = cron,
                            ActionRequest = new DorravelWorkspaceComponentActionRequest
                            {
                                Action = action,
                                Data = new Dictionary<string, object>
                                {
                                    ["Mode"] = "JOB",
                                },
                            },
                        },
                    });

                // A null result counts as failure, so only an explicit Success of true ends the
                // retries for this job.
                if (result?.Success == true)
                {
                    _logger.LogInformation("[VideoStudio] Job {Job} registered ({Cron}, UTC)", jobName, cron);
                    return true;
                }

                // The provider's detail goes through Scrub before logging, so links, hosts and
                // secret-like tokens are masked.
                if (logFailure)
                {
                    _logger.LogWarning(
                        "[VideoStudio] Could not register job {Job} yet; still trying (a worker's claim also runs the sweep): {Code} {Message} {Detail}",
                        jobName, result?.ErrorCode, result?.Message, Scrub(result?.AdditionalErrorInformation));
                }
            }
            catch (Exception e)
            {
                // A thrown exception is treated like a failed result: it is logged only on the
                // chosen passes, and false is returned so the job stays pending.
                if (logFailure)
                {
                    _logger.LogWarning(
                        "[VideoStudio] Could not register job {Job} yet; still trying (a worker's claim also runs the sweep): {Message}",
                        jobName, Scrub(e.Message));
                }
            }
            return false;
        }

        public override async Task<APIResult> Install(
            HWSInstallationPhase phase,
            IComponentContext componentContext,
            Dictionary<string, object> user = null
        )
        {
            try
            {
                if (phase == HWSInstallationPhase.PRE_INSTALLATION)
                {
                    // The pre-installation phase does no work.
                    return SuccessCodes.Get().DorravelWorkspace().PRE_INSTALLED.GetAPIResult();
                }

                if (phase == HWSInstallationPhase.INSTALLATION)
                {
                    // Creates each collection from its definition file in installation storage. An
                    // "already exists" failure is tolerated so a repeated install can proceed. Any
                    // other failure returns at once, and the later files are not processed.
                    foreach (var file in VideoStudioCollections.DefinitionFiles)
                    {
                        var result = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file),
                                },
                            }
                        );
                        if (!result.Success && !AlreadyExists(result))
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().DorravelWorkspace().SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == HWSInstallationPhase.POST_INSTALLATION)
                {
                    // Inserts the collection information records for the same definition files,
                    // with the same tolerance for records that already exist.
                    foreach (var file in VideoStudioCollections.DefinitionFiles)
                    {
                        var result = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file),
                                },
                            }
                        );
                        if (!result.Success && !AlreadyExists(result))
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().DorravelWorkspace().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Any other phase value falls through to a plain COMPONENT_INSTALLED success.
                return SuccessCodes.Get().DorravelWorkspace().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                // Any exception, including a failed file read, becomes a GENERIC result carrying
                // the exception message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    "Plugin call failed: " + exception.Message
                );
            }
        }

        public override async Task<APIResult> UnInstall(
            HWSUnInstallationPhase phase,
            IComponentContext componentContext
        )
        {
            try
            {
                if (phase == HWSUnInstallationPhase.PRE_UN_INSTALLATION)
                {
                    return SuccessCodes.Get().DorravelWorkspace().PRE_UN_INSTALLED.GetAPIResult();
                }

                if (phase == HWSUnInstallationPhase.UN_INSTALLATION)
                {
                    // Deletes the collection information records in UninstallOrder. Unlike
                    // install, any failure stops the loop and is returned as is.
                    foreach (var name in VideoStudioCollections.UninstallOrder)
                    {
                        var result = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel
                                {
                                    Code = GetCode(),
                                    CollectionName = name,
                                },
                            }
                        );
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().DorravelWorkspace().DATA_UN_INSTALLED.GetAPIResult();
                }

                if (phase == HWSUnInstallationPhase.POST_UN_INSTALLATION)
                {
                    // Deletes the collections themselves in the same order, after their
                    // information records went in the earlier phase.
                    foreach (var name in VideoStudioCollections.UninstallOrder)
                    {
                        var result = await componentContext.Actions.RunAction(
                            new DorravelWorkspaceComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollection,
                                Data = new DeleteCollectionModel { Collection = name },
                            }
                        );
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().DorravelWorkspace().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().DorravelWorkspace().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                    "Plugin call failed: " + exception.Message
                );
            }
        }

        // ---------------------------------------------------------------
        // Startup
        // ---------------------------------------------------------------

        public VideoStudioApp(
            IComponentContext componentContext,
            IHttpContextAccessor contextAccessor,
            ILogger<VideoStudioApp> logger)
        {
            // The component context is required; the HTTP context accessor may be null, which
            // CurrentUserId handles.
            _componentContext = componentContext
                ?? throw new InvalidOperationException("ComponentContext must be provided via factory in VideoStudioApp");
            _contextAccessor = contextAccessor;
            _logger = logger;

            // Load repeats these calls, which is why job registration guards itself against a
            // second start.
            StartSchemaUpgrade();
            StartJobRegistration();
        }

        // ---------------------------------------------------------------
        // Sign-in, db access, uniform errors
        // ---------------------------------------------------------------

        private static VideoStudioResultException Fail(ErrorCode code, string additional = "")
        {
            // Only builds the exception, so callers must write throw Fail(...).
            return new VideoStudioResultException(code.GetAPIResult(additional));
        }

        /// Known-code failures return their own status and message; anything else is logged
        /// scrubbed and returned without its detail, so provider internals never reach apps.
        private APIResult SafeResult(APIResult result)
        {
            // Successes and results whose Message starts with the app's prefix pass through
            // untouched. For all others the detail is logged scrubbed and then blanked on the same
            // result object, while ErrorCode and Message are kept.
            if (result.Success || (result.Message ?? "").StartsWith("HWS_APP_VIDEO_STUDIO_", StringComparison.Ordinal))
            {
                return result;
            }

            _logger.LogWarning("[VideoStudio] Provider error {Code}: {Detail}",
                result.ErrorCode, Scrub(result.AdditionalErrorInformation));
            result.AdditionalErrorInformation = "";
            return result;
        }

        private static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            text = Regex.Replace(text, @"[a-zA-Z][a-zA-Z0-9+.-]*://\S+", "[link]");
            // Dotted host names ending in one of the listed suffixes, with an optional port,
            // become "[host]".
            text = Regex.Replace(text, @"\b(?:[a-zA-Z0-9-]+\.)+(?:com|net|org|io|cloud|dev|internal|local)\b(?::\d+)?", "[host]");
            // A secret-like word followed by = or : and a value keeps its matched word but drops a
            // plural s, so "Passwords=x" becomes "Password=[hidden]".
            text = Regex.Replace(text, @"(?i)\b(key|secret|token|password|signature|credential)s?\s*[=:]\s*\S+", "$1=[hidden]");
            // Covers the quoted form, so "token 'abc'" becomes "token [hidden]".
            text = Regex.Replace(text, @"(?i)\b(key|secret|token|password|signature|credential)s?\s+'[^']*'", "$1 [hidden]");
            // Runs of 24 or more token characters, with up to two trailing "=", become "[hidden]"
            // only if they contain at least one digit and one letter. The two lookaheads leave
            // long plain words and long pure numbers untouched.
            return Regex.Replace(text, @"\b(?=[A-Za-z0-9+/_-]*\d)(?=[A-Za-z0-9+/_-]*[A-Za-z])[A-Za-z0-9+/_-]{24,}={0,2}", "[hidden]");
        }

        /// <summary>
        /// Turns an exception into display text. An app exception goes through SafeResult and its
        /// message and remaining detail are joined, so a blanked detail leaves just the message.
        /// </summary>
        private string FailureReason(Exception e)
        {
            if (e is VideoStudioResultException failure)
            {
                var result = SafeResult(failure.Result);
                return (result.Message + " " + result.AdditionalErrorInformation).Trim();
            }

            // Any other exception is logged scrubbed, and the caller gets only a fixed generic
            // phrase.
            _logger.LogWarning("[VideoStudio] Unexpected failure: {Message}", Scrub(e.Message));
            return "Something went wrong";
        }

        private async Task<APIResult> Run(string action, Func<Task<APIResult>> body)
        {
            try
            {
                // Waits at most SchemaWait for EnsureSchema. If the schema task is still running
                // or has faulted, WhenAny does not throw and the body runs anyway.
                var schema = EnsureSchema();
                if (!schema.IsCompleted)
                {
                    await Task.WhenAny(schema, Task.Delay(SchemaWait));
                }
                return await body();
            }
            catch (VideoStudioResultException failure)
            {
                // App failures and platform exceptions both go through SafeResult. Anything else
                // is logged in full and returned as GENERIC "<action> failed".
                return SafeResult(failure.Result);
            }
            catch (DorravelWorkspaceException exception)
            {
                return SafeResult(exception.GetAPIResult());
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "[VideoStudio] {Action} failed", action);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(action + " failed");
            }
        }

        private async Task<Guid> RequireUser()
        {
            // An empty id means the user could not be resolved, and becomes a NOT_SIGNED_IN
            // failure that Run returns as a result.
            var user = await CurrentUserId();
            if (user == Guid.Empty)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_SIGNED_IN);
            }
            return user;
        }

        private async Task<Guid> CurrentUserId()
        {
            try
            {
                // Without an HttpContext an empty ClaimsPrincipal is sent, so the provider still
                // gets a user object.
                var result = await _componentContext.Actions.RunAction(
                    new DorravelWorkspaceComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Authentication().GetUserId,
                        Data = new GetUserIdModel
                        {
                            User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal(),
                        },
                    });
                // Only a non-empty Guid in Data counts. A failed result, other data types or
                // Guid.Empty all fall through to Guid.Empty.
                if (result.Success && result.Data is Guid id && id != Guid.Empty)
                {
                    return id;
                }
            }
            catch
            {
                // Any failure to resolve the user counts as not signed in.
            }
            return Guid.Empty;
        }

        private async Task<APIResult> Db(string action, object data)
        {
            // Runs any provider action and throws its failed result as a
            // VideoStudioResultException, so Run passes it through SafeResult. Success comes back
            // unchanged.
            var result = await _componentContext.Actions.RunAction(
                new DorravelWorkspaceComponentActionRequest { Action = action, Data = data });
            if (!result.Success)
            {
                throw new VideoStudioResultException(result);
            }
            return result;
        }

        private static DatabaseQuerySearchItem Eq(string name, object value)
        {
            // Builds a case-insensitive equality condition for the query helpers.
            return new DatabaseQuerySearchItem
            {
                Name = name,
                Condition = AttributeCondition.equalsvalue,
                Value = value,
                CaseSensitive = false,
            };
        }
    }
}
