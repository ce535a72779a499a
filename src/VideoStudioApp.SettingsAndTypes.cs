/*
 * Shared static settings and small helper types for the video studio app. Single-permit semaphores
 * gate folder, sweep, voice and claim work, and there is a schema lock object. Whitelists and
 * patterns cover brand colours, palette roles, typography, spacing and glossary languages,
 * alongside collection names, default colours and fonts, and speech error code sets. Nested types
 * carry asset metadata, a project's access scope, a loaded timeline, a snapshot and synthesized
 * audio. A few helpers at the end pick names, truncate text and build word-boundary regex
 * fragments.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Speech;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    #region Settings and types

    /// <summary>
    /// Static with one permit, so a single holder at a time is shared across every instance in the
    /// process; the other SemaphoreSlim gates below work the same way.
    /// </summary>
    private static readonly SemaphoreSlim FolderLock = new(1, 1);

    // Brand-kit colour keys and the palette roles a kit may define.
    private static readonly string[] BrandColorKeys =
    [
        "bgTop", "bgBottom", "primary", "accent", "text", "muted"
    ];

    /// <summary>
    /// Anchored, so only "#" plus exactly six or eight hex digits pass: "#6B65EE" and "#6B65EECC"
    /// match, "#FFF" and "6B65EE" do not.
    /// </summary>
    private static readonly Regex HexColor = new("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.Compiled);

    /// <summary>
    /// Holds every colour key plus "label"; ordinal comparison makes it case-sensitive, so "BgTop"
    /// is not a role.
    /// </summary>
    private static readonly HashSet<string> PaletteRoles = new(StringComparer.Ordinal)
    {
        "bgTop", "bgBottom", "primary", "accent", "text", "muted", "label"
    };

    // Typography roles and the font slot each one uses.
    private static readonly Dictionary<string, string> TypeRoleFonts = new(StringComparer.Ordinal)
    {
        ["heading"] = "display",
        ["body"] = "body"
    };

    /// <summary>
    /// Case-sensitive like the other ordinal sets: "inter" is not accepted.
    /// </summary>
    private static readonly HashSet<string> FontFamilies = new(StringComparer.Ordinal)
    {
        "Inter", "InterDisplay"
    };

    private static readonly HashSet<string> FontWeights = new(StringComparer.Ordinal)
    {
        "Regular", "Medium", "SemiBold", "Bold", "ExtraBold", "Black"
    };

    /// <summary>
    /// One to 32 characters: a lowercase letter or digit first, then up to 31 lowercase letters,
    /// digits or hyphens; "-x" and "Heading" fail.
    /// </summary>
    private static readonly Regex TypeKey = new("^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.Compiled);

    private static readonly HashSet<string> SpacingKeys = new(StringComparer.Ordinal)
    {
        "gapTight", "gap", "padRegion", "padEdge"
    };

    private static readonly TimeSpan JobRegistrationMaxDelay = TimeSpan.FromMinutes(5);

    // Library collections owned per organization.
    private static readonly HashSet<string> OrganizationLibraries = new(StringComparer.Ordinal)
    {
        "HWS_APP_VIDEO_STUDIO_BRAND_KITS",
        "HWS_APP_VIDEO_STUDIO_GLOSSARIES",
        "HWS_APP_VIDEO_STUDIO_TEMPLATES"
    };

    // Tiny BCP-47 shape check for glossary language columns.
    private static readonly Regex LanguageCode = new("^[a-z]{2,3}(-[A-Za-z]{2,4})?$", RegexOptions.Compiled);

    // The four app-owned collections.
    private static readonly string[] OrganizationCollections =
    [
        "HWS_APP_VIDEO_STUDIO_PROJECTS",
        "HWS_APP_VIDEO_STUDIO_BRAND_KITS",
        "HWS_APP_VIDEO_STUDIO_GLOSSARIES",
        "HWS_APP_VIDEO_STUDIO_TEMPLATES"
    ];

    // Standard row columns. Editable fields are the columns MINUS these.
    private static readonly HashSet<string> StandardColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "Id", "CreatedOn", "CreatedBy", "UpdatedOn", "UpdatedBy",
        "IsDeleted", "DeletedOn", "DeletedBy"
    };

    private static readonly SemaphoreSlim SweepGate = new(1, 1);
    private static readonly TimeSpan InlineVoiceBudget = TimeSpan.FromSeconds(15);

    private static readonly object SchemaLock = new();
    private static readonly TimeSpan SchemaRetry = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SchemaWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Copies VideoStudioJson.Options and adds a string enum converter, so enums are written and
    /// read by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions AttributeJson = new(VideoStudioJson.Options)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly TimeSpan SetupPoll = TimeSpan.FromSeconds(15);

    // Fallback brand colours and fonts used when a kit leaves them unset.
    private static readonly Dictionary<string, string> DefaultColors = new()
    {
        ["bgTop"] = "#161440",
        ["bgBottom"] = "#3F3AB5",
        ["primary"] = "#6B65EE",
        ["accent"] = "#FBBF24",
        ["text"] = "#FFFFFF",
        ["muted"] = "#C7D2FE"
    };

    /// <summary>
    /// Keys are the font slots named in TypeRoleFonts; each value joins an allowed family and
    /// weight with a hyphen.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultFonts = new()
    {
        ["display"] = "InterDisplay-Black",
        ["body"] = "Inter-SemiBold"
    };

    private static readonly SemaphoreSlim VoiceGate = new(1, 1);

    // Codes meaning the speech component is not available at all.
    private static readonly HashSet<string> SpeechMissingCodes = new(StringComparer.Ordinal)
    {
        "ACTION_NOT_FOUND",
        "COMPONENT_NOT_FOUND",
        "COMPONENT_NOT_LOADED",
        "COMPONENT_DEPENDENCY_NOT_INSTALLED"
    };

    // Speech failures that a retry cannot fix.
    private static readonly HashSet<string> SpeechFinalCodes = new(StringComparer.Ordinal)
    {
        ErrorCodes.Get().Speech().VOICE_NOT_FOUND.Code,
        ErrorCodes.Get().Speech().INVALID_REQUEST.Code,
        ErrorCodes.Get().Speech().TEXT_IS_EMPTY.Code,
        ErrorCodes.Get().Speech().TEXT_TOO_LONG.Code
    };

    private static readonly SemaphoreSlim ClaimGate = new(1, 1);
    private static readonly TimeSpan ClaimSweepEvery = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ClaimIdleLogEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// String members start empty rather than null; dimensions, duration and font fields stay null
    /// when not set.
    /// </summary>
    private sealed class AssetInfo
    {
        public int? Width { get; init; }
        public int? Height { get; init; }
        public double? DurationSeconds { get; init; }
        public string? FontFamily { get; init; }
        public string? FontStyle { get; init; }
        public string Kind { get; init; } = "";
        public string Format { get; init; } = "";
        public string MimeType { get; init; } = "";
    }

    /// <summary>
    /// Carries a whole APIResult and reuses its Message as the exception message, so a catch site
    /// can hand back the original result.
    /// </summary>
    private sealed class VideoStudioResultException : Exception
    {
        public APIResult Result { get; }

        public VideoStudioResultException(APIResult result)
            : base(result.Message)
        {
            Result = result;
        }
    }

    private sealed class ProjectScope
    {
        public Guid Id { get; init; }
        public Guid UserId { get; init; }
        public bool IsManager { get; init; }
        /// <summary>
        /// Read from Row on every access, with 1 passed as the fallback when no usable "Version" is
        /// present.
        /// </summary>
        public int Version => Int(Row, "Version", 1);
        public string Name { get; init; } = "";
        public bool IsActive { get; init; } = true;
        public Dictionary<string, object?> Row { get; init; } = new();
    }

    private sealed class Timeline
    {
        // Clips of one scene, by track and then by order.
        public IEnumerable<Dictionary<string, object?>> ClipsOf(Guid sceneId)
        {
            // Deferred LINQ, so Clips is re-read on each enumeration; OrderBy is stable, so clips
            // with equal Track and Order keep their list order, and missing values sort as 0.
            return Clips
                .Where(clip => GuidOf(clip, "Scene") == sceneId)
                .OrderBy(clip => Int(clip, "Track", 0))
                .ThenBy(clip => Int(clip, "Order", 0));
        }

        public List<Dictionary<string, object?>> Scenes { get; init; } = new();
        public List<Dictionary<string, object?>> Clips { get; init; } = new();
        public List<Dictionary<string, object?>> Lines { get; init; } = new();
    }

    private sealed class Snapshot
    {
        public int VoicePending { get; init; }
        public Dictionary<string, object?> Document { get; init; } = new();
        public List<string> Problems { get; init; } = new();
        public Dictionary<Guid, string> AssetKeys { get; init; } = new();
    }

    private sealed class SpeechAudio
    {
        public double Duration { get; init; }
        /// <summary>
        /// Defaults describe empty WAV audio, keeping Format and MimeType consistent.
        /// </summary>
        public byte[] Bytes { get; init; } = Array.Empty<byte>();
        public string Format { get; init; } = "WAV";
        public string MimeType { get; init; } = "audio/wav";
    }

    #endregion

    #region Private Helpers

    // Picks the preferred entry's name, falling back to the legacy entry; null when neither has one.
    private static string? PreferredName(int preferred, int legacy, Dictionary<int, (int, string)> names)
    {
        // An empty name counts as absent and Item1 is ignored: with preferred 2 holding "" and
        // legacy 1 holding "Alpha", the result is "Alpha".
        if (names.TryGetValue(preferred, out var chosen) && chosen.Item2.Length > 0)
            return chosen.Item2;
        if (names.TryGetValue(legacy, out var fallback) && fallback.Item2.Length > 0)
            return fallback.Item2;
        return null;
    }

    // Cuts a value down to at most 80 characters.
    internal static string? TruncateTo80(string? value)
    {
        if (value is null)
            return null;
        // Counts UTF-16 code units; a 100-character value keeps its first 80.
        return value.Length <= 80 ? value : value.Substring(0, 80);
    }

    // Word-boundary lookaround for a match pattern; empty when the word's edge is not a letter or digit.
    internal static string WordBoundary(string word, bool start)
    {
        // Needs a non-empty word, since it indexes the first or last character. For "C#", start
        // yields a lookbehind forbidding a letter or digit before "C", while the end yields ""
        // because "#" is not a letter or digit.
        if (!char.IsLetterOrDigit(start ? word[0] : word[word.Length - 1]))
            return "";
        return start
            ? "(?<![\\p{L}\\p{N}])"
            : "(?![\\p{L}\\p{N}])";
    }

    #endregion
}
