/*
 * Defines the VideoStudio error codes as readonly fields, each built by one factory that sets a
 * fixed type and a prefixed message, and exposes the set through an extension method on
 * ErrorCodes.
 */
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.VideoStudio;

public class VideoStudioAppErrorCodes
{
    /// <summary>
    /// Message is the code with a fixed prefix, so "NOT_FOUND" gives
    /// "HWS_APP_VIDEO_STUDIO_NOT_FOUND"; AdditionalErrorInformation starts null, and Type puts all
    /// of these codes under VideoStudio.
    /// </summary>
    private static ErrorCode Code(string code) => new()
    {
        Code = code,
        Message = $"HWS_APP_VIDEO_STUDIO_{code}",
        AdditionalErrorInformation = null,
        Type = "VideoStudio"
    };

    /// <summary>
    /// Instance fields, not static: each new VideoStudioAppErrorCodes builds its own set of
    /// ErrorCode objects, so a code taken from one instance is a separate object from the same code
    /// on another.
    /// </summary>
    public readonly ErrorCode DATA_NOT_VALID = Code("DATA_NOT_VALID");
    public readonly ErrorCode REQUIRED_FIELD_MISSING = Code("REQUIRED_FIELD_MISSING");
    public readonly ErrorCode NOT_SIGNED_IN = Code("NOT_SIGNED_IN");
    public readonly ErrorCode NOT_FOUND = Code("NOT_FOUND");
    public readonly ErrorCode SAVE_FAILED = Code("SAVE_FAILED");
    public readonly ErrorCode PROJECT_ACCESS_DENIED = Code("PROJECT_ACCESS_DENIED");
    public readonly ErrorCode PROJECT_LOCKED = Code("PROJECT_LOCKED");
    public readonly ErrorCode VERSION_CONFLICT = Code("VERSION_CONFLICT");
    public readonly ErrorCode USER_NOT_FOUND = Code("USER_NOT_FOUND");
    public readonly ErrorCode ALREADY_MEMBER = Code("ALREADY_MEMBER");
    public readonly ErrorCode ALREADY_INVITED = Code("ALREADY_INVITED");
    public readonly ErrorCode INVITE_NOT_FOUND = Code("INVITE_NOT_FOUND");
    public readonly ErrorCode EMAIL_NOT_VALID = Code("EMAIL_NOT_VALID");
    public readonly ErrorCode RENDER_NOT_ALLOWED = Code("RENDER_NOT_ALLOWED");
    public readonly ErrorCode TIMELINE_NOT_VALID = Code("TIMELINE_NOT_VALID");
    public readonly ErrorCode VOICE_NOT_AVAILABLE = Code("VOICE_NOT_AVAILABLE");
    public readonly ErrorCode BRAND_KIT_NAME_TAKEN = Code("BRAND_KIT_NAME_TAKEN");
    public readonly ErrorCode VOICE_REQUIRED = Code("VOICE_REQUIRED");
    public readonly ErrorCode SPEECH_NOT_AVAILABLE = Code("SPEECH_NOT_AVAILABLE");
    public readonly ErrorCode SPEECH_FAILED = Code("SPEECH_FAILED");
    public readonly ErrorCode STORAGE_NOT_AVAILABLE = Code("STORAGE_NOT_AVAILABLE");
    public readonly ErrorCode STORAGE_FAILED = Code("STORAGE_FAILED");
    public readonly ErrorCode ASSET_FORMAT_NOT_SUPPORTED = Code("ASSET_FORMAT_NOT_SUPPORTED");
    public readonly ErrorCode ASSET_TOO_LARGE = Code("ASSET_TOO_LARGE");
    public readonly ErrorCode ASSET_DOWNLOAD_FAILED = Code("ASSET_DOWNLOAD_FAILED");
    public readonly ErrorCode RENDER_NOT_CANCELLABLE = Code("RENDER_NOT_CANCELLABLE");
    public readonly ErrorCode JOB_NOT_HELD = Code("JOB_NOT_HELD");
    public readonly ErrorCode BRAND_KIT_IN_USE = Code("BRAND_KIT_IN_USE");
    public readonly ErrorCode ASSET_IN_USE = Code("ASSET_IN_USE");
    public readonly ErrorCode GLOSSARY_TERM_TAKEN = Code("GLOSSARY_TERM_TAKEN");
    /// <summary>
    /// The field name and the argument string are kept identical so that a field's name matches its
    /// Code; changing one without the other makes them disagree.
    /// </summary>
    public readonly ErrorCode TOPIC_NOT_VALID = Code("TOPIC_NOT_VALID");
}

public static class VideoStudioAppErrorCodeExtension
{
    /// <summary>
    /// The receiver is not read; it only hangs this set off ErrorCodes, and every call returns a
    /// freshly built instance holding all the codes above.
    /// </summary>
    public static VideoStudioAppErrorCodes VideoStudioApp(this ErrorCodes ec) =>
        new();
}
