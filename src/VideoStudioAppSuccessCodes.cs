/*
 * Defines the VideoStudio success codes the same way as the error codes: one private factory fills
 * every SuccessCode with a prefixed message and the VideoStudio type, and an extension on
 * SuccessCodes hands out the set. Callers pick a field and turn it into a result, as
 * UpdateScriptRange does with the core VERSION_UPDATED code and GetAPIResult.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.VideoStudio;

public class VideoStudioAppSuccessCodes
{
    /// <summary>
    /// Code and Message differ only by the prefix: "PROJECT_SAVED" yields the Message
    /// "HWS_APP_VIDEO_STUDIO_PROJECT_SAVED". Because the error factory uses the same prefix, a
    /// success code and an error code with the same name would share one message string.
    /// </summary>
    private static SuccessCode Code(string code) => new()
    {
        Code = code,
        Message = $"HWS_APP_VIDEO_STUDIO_{code}",
        AdditionalSuccessInformation = null,
        Type = "VideoStudio"
    };

    /// <summary>
    /// Each field is set by its initializer when an instance is made, so it cannot be reassigned
    /// later, but every instance holds its own SuccessCode objects.
    /// </summary>
    public readonly SuccessCode PROJECTS_LOADED = Code("PROJECTS_LOADED");
    public readonly SuccessCode PROJECT_LOADED = Code("PROJECT_LOADED");
    public readonly SuccessCode PROJECT_SAVED = Code("PROJECT_SAVED");
    public readonly SuccessCode PROJECT_DUPLICATED = Code("PROJECT_DUPLICATED");
    public readonly SuccessCode PROJECT_DELETED = Code("PROJECT_DELETED");
    public readonly SuccessCode LOCK_TAKEN = Code("LOCK_TAKEN");
    public readonly SuccessCode LOCK_RELEASED = Code("LOCK_RELEASED");
    public readonly SuccessCode MEMBER_ADDED = Code("MEMBER_ADDED");
    public readonly SuccessCode MEMBER_REMOVED = Code("MEMBER_REMOVED");
    public readonly SuccessCode INVITE_SENT = Code("INVITE_SENT");
    public readonly SuccessCode INVITE_CANCELLED = Code("INVITE_CANCELLED");
    public readonly SuccessCode INVITES_LOADED = Code("INVITES_LOADED");
    public readonly SuccessCode INVITE_ACCEPTED = Code("INVITE_ACCEPTED");
    public readonly SuccessCode INVITE_DECLINED = Code("INVITE_DECLINED");
    public readonly SuccessCode USERS_LOADED = Code("USERS_LOADED");
    public readonly SuccessCode BRAND_KITS_LOADED = Code("BRAND_KITS_LOADED");
    public readonly SuccessCode BRAND_KIT_LOADED = Code("BRAND_KIT_LOADED");
    public readonly SuccessCode BRAND_KIT_SAVED = Code("BRAND_KIT_SAVED");
    public readonly SuccessCode BRAND_KIT_DUPLICATED = Code("BRAND_KIT_DUPLICATED");
    public readonly SuccessCode BRAND_KIT_DELETED = Code("BRAND_KIT_DELETED");
    public readonly SuccessCode TIMELINE_SAVED = Code("TIMELINE_SAVED");
    public readonly SuccessCode SNAPSHOT_BUILT = Code("SNAPSHOT_BUILT");
    public readonly SuccessCode VOICE_LINES_SAVED = Code("VOICE_LINES_SAVED");
    public readonly SuccessCode VOICE_LINE_GENERATED = Code("VOICE_LINE_GENERATED");
    public readonly SuccessCode VOICES_LOADED = Code("VOICES_LOADED");
    public readonly SuccessCode ASSET_ADDED = Code("ASSET_ADDED");
    public readonly SuccessCode ASSETS_LOADED = Code("ASSETS_LOADED");
    public readonly SuccessCode BRAND_ASSET_UPDATED = Code("BRAND_ASSET_UPDATED");
    public readonly SuccessCode BRAND_ASSET_DELETED = Code("BRAND_ASSET_DELETED");
    public readonly SuccessCode MOTION_ELEMENTS_LOADED = Code("MOTION_ELEMENTS_LOADED");
    public readonly SuccessCode MOTION_ELEMENT_SAVED = Code("MOTION_ELEMENT_SAVED");
    public readonly SuccessCode MOTION_ELEMENT_DELETED = Code("MOTION_ELEMENT_DELETED");
    public readonly SuccessCode GLOSSARIES_LOADED = Code("GLOSSARIES_LOADED");
    public readonly SuccessCode GLOSSARY_LOADED = Code("GLOSSARY_LOADED");
    public readonly SuccessCode GLOSSARY_SAVED = Code("GLOSSARY_SAVED");
    public readonly SuccessCode GLOSSARY_DELETED = Code("GLOSSARY_DELETED");
    public readonly SuccessCode GLOSSARY_TERM_SAVED = Code("GLOSSARY_TERM_SAVED");
    public readonly SuccessCode GLOSSARY_TERM_DELETED = Code("GLOSSARY_TERM_DELETED");
    public readonly SuccessCode GLOSSARY_IMPORTED = Code("GLOSSARY_IMPORTED");
    public readonly SuccessCode PRONUNCIATION_PREVIEWED = Code("PRONUNCIATION_PREVIEWED");
    public readonly SuccessCode TEMPLATES_LOADED = Code("TEMPLATES_LOADED");
    public readonly SuccessCode TEMPLATE_SAVED = Code("TEMPLATE_SAVED");
    /// <summary>
    /// Each field name equals the string passed to Code; renaming a field without changing its
    /// argument would make the name and Code disagree.
    /// </summary>
    public readonly SuccessCode RENDER_QUEUED = Code("RENDER_QUEUED");
    public readonly SuccessCode RENDER_LOADED = Code("RENDER_LOADED");
    public readonly SuccessCode RENDERS_LOADED = Code("RENDERS_LOADED");
    public readonly SuccessCode RENDER_CANCELLED = Code("RENDER_CANCELLED");
    public readonly SuccessCode JOB_CLAIMED = Code("JOB_CLAIMED");
    /// <summary>
    /// NO_JOB is a SuccessCode rather than an ErrorCode, so it is reached through this success set
    /// even though its name reports that nothing was there.
    /// </summary>
    public readonly SuccessCode NO_JOB = Code("NO_JOB");
    public readonly SuccessCode PROGRESS_SAVED = Code("PROGRESS_SAVED");
    public readonly SuccessCode RENDER_COMPLETED = Code("RENDER_COMPLETED");
    public readonly SuccessCode RENDER_FAILURE_SAVED = Code("RENDER_FAILURE_SAVED");
    public readonly SuccessCode JOB_RUN_COMPLETED = Code("JOB_RUN_COMPLETED");
    public readonly SuccessCode SUBSCRIBED = Code("SUBSCRIBED");
}

public static class VideoStudioAppSuccessCodeExtension
{
    /// <summary>
    /// As with the error codes, the receiver sc is unused and each call constructs a new
    /// VideoStudioAppSuccessCodes, rebuilding every SuccessCode field.
    /// </summary>
    public static VideoStudioAppSuccessCodes VideoStudioApp(this SuccessCodes sc) =>
        new();
}
