namespace Dorravel.Workspace.App.VideoStudio.Constants;

using System;
using System.Collections.Generic;

/// <summary>
/// The App's own constants.
/// </summary>
public static class RenderKinds
{
    public const string Final = "FINAL";
    public const string Draft = "DRAFT";
    public const string Still = "STILL";

    /// <summary>
    /// Lists every kind in the order Final, Draft, Still. A new kind must be added here as well as
    /// declared as a constant.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Final, Draft, Still };
}

public static class RenderStatuses
{
    public const string Queued = "QUEUED";
    public const string Rendering = "RENDERING";
    public const string Done = "DONE";
    public const string Failed = "FAILED";
    public const string Cancelled = "CANCELLED";

    /// <summary>
    /// The non-terminal statuses. Done, Failed and Cancelled are outside this set, so a job in any
    /// of those is no longer treated as active.
    /// </summary>
    public static readonly HashSet<string> Active = new() { Queued, Rendering };
}

/// <summary>Step labels for progress reporting.</summary>
public static class RenderSteps
{
    public const string Voice = "VOICE";
    public const string Ready = "READY";
    public const string Rendering = "RENDERING";
    public const string Mixing = "MIXING";
    public const string Uploading = "UPLOADING";

    /// <summary>
    /// The steps listed here are Rendering, Mixing and Uploading. Voice and Ready are outside this
    /// set.
    /// </summary>
    public static readonly HashSet<string> Worker = new() { Rendering, Mixing, Uploading };
}

public static class RenderRules
{
    /// <summary>
    /// A job gets at most 3 attempts in total, so the first try plus 2 retries.
    /// </summary>
    public const int MaxAttempts = 3;
    /// <summary>
    /// A 10-minute lease.
    /// </summary>
    public static readonly TimeSpan Lease = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan VoiceRetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Halves each dimension, so a 1920x1080 frame becomes 960x540, a quarter of the pixels.
    /// </summary>
    public const double DraftScale = 0.5;
    /// <summary>
    /// In CRF encoding a lower value means higher quality and a larger file. Final at 18 is
    /// therefore larger and sharper than Draft at 28.
    /// </summary>
    public const int FinalCrf = 18;
    public const int DraftCrf = 28;
    /// <summary>Safety ceiling for an uploaded render part.</summary>
    public const long OutputMaxBytes = 200L * 1024 * 1024;
}

public static class VoiceRules
{
    public const string Pending = "PENDING";
    public const string Ready = "READY";
    public const string Failed = "FAILED";

    public const int Attempts = 3;
    public const double DefaultGap = 0.3;
    public const int MaxTextLength = 1000;

    /// <summary>Total time a request may spend synthesising inline.</summary>
    public static readonly TimeSpan InlineBudget = TimeSpan.FromSeconds(18);
}

public static class LogoTypes
{
    public const string Logo = "LOGO";
    public const string Symbol = "SYMBOL";
    public const string Other = "OTHER";

    public static readonly HashSet<string> All = new(StringComparer.Ordinal) { Logo, Symbol, Other };
}

public static class LogoTones
{
    /// <summary>A light logo that must sit on a dark surface.</summary>
    public const string Light = "LIGHT";
    /// <summary>A dark logo that must sit on a light surface.</summary>
    public const string Dark = "DARK";

    public static readonly HashSet<string> All = new(StringComparer.Ordinal) { Light, Dark };
}

/// <summary>
/// Realtime topic names. Render topics carry per-render progress;
/// project topics carry per-project coarse lifecycle.
/// </summary>
public static class RealtimeTopics
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so a render topic is always 39
    /// characters long: "render:" plus the 32 digits.
    /// </summary>
    public static string Render(Guid jobId) => $"render:{jobId:N}";

    public static string Project(Guid projectId) => $"project:{projectId:N}";
}

public static class LockRules
{
    /// <summary>The short lock lifetime.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
}

public static class AssetKinds
{
    public const string Image = "IMAGE";
    public const string Audio = "AUDIO";
    public const string Font = "FONT";
}

public static class AssetRules
{
    /// <summary>
    /// 20 MiB is 20,971,520 bytes. Audio at 50 MiB is 52,428,800 bytes and font at 10 MiB is
    /// 10,485,760 bytes.
    /// </summary>
    public const long ImageMaxBytes = 20L * 1024 * 1024;
    public const long AudioMaxBytes = 50L * 1024 * 1024;
    public const long FontMaxBytes = 10L * 1024 * 1024;
}

public static class AssetSources
{
    public const string Upload = "UPLOAD";
    public const string Url = "URL";
    public const string Media = "MEDIA";
    public const string Voice = "VOICE";
}

/// <summary>Registration names for the App's recurring background jobs.</summary>
public static class VideoStudioJobs
{
    /// <summary>
    /// The registration action under which recurring jobs are registered.
    /// </summary>
    public const string RegisterRecurringAction = "HWS_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";

    public const string VoiceJobName = "HWS_APP_VIDEO_STUDIO_VOICE";
    /// <summary>
    /// Standard five-field cron: this runs every 5 minutes.
    /// </summary>
    public const string VoiceCron = "*/5 * * * *";

    public const string SweepJobName = "HWS_APP_VIDEO_STUDIO_RENDER_SWEEP";
    /// <summary>
    /// Runs every minute.
    /// </summary>
    public const string SweepCron = "* * * * *";
}

/// <summary>
/// Media Library linking constants.
/// </summary>
public static class VideoStudioMedia
{
    public const string LinkedSource = "media-library";
    public const string RootFolder = "Video Studio App";
    public const string VoiceFolder = "Voice";
    public const string MediaFolder = "Media";
    public const string RendersFolder = "Renders";
    public const string BrandKitsFolder = "Brand kits";

    /// <summary>The folder name segment limit.</summary>
    public const int MaxFolderNameLength = 100;
}

/// <summary>
/// The App's own policy vocabulary.
/// </summary>
public static class VideoStudioPolicies
{
    public const string ManageProjects = "HWS_APP_VIDEO_STUDIO_MANAGE_PROJECTS";
    public const string Render = "HWS_APP_VIDEO_STUDIO_RENDER";
}
