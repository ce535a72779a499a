/*
 * Holds the fixed string vocabularies that a timeline document can be checked against. These cover
 * which element types and phone-screen item kinds exist, which values enumerated props, presets,
 * shapes, icons, fonts, backgrounds and music may take, which props are times, and which props
 * each kind requires. Every set uses ordinal comparison, so matching is exact and case-sensitive:
 * "Fade" is not in AnimationPresets. In Choices, the "*" entry holds props that apply to every
 * element type, alongside the per-type entries. RequiredFields has one entry for each of the 29
 * element types and each screen kind; text and image are both, so a screen text item and a text
 * element share the one required list ["text"].
 */
namespace Dorravel.Workspace.App.VideoStudio.Constants;

using System;
using System.Collections.Generic;

/// <summary>
/// The single source of truth for the timeline element vocabulary.
/// </summary>
public static class TimelineSchema
{
    /// <summary>
    /// Being const, the value 1 is compiled into every assembly that reads it, so a change takes
    /// effect in those callers only after they are rebuilt.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Marks a font value that names a brand-kit font asset rather than a bundled face; such a
    /// value is "asset:" followed by the id, so it is never a member of Fonts, whose entries all
    /// lack this prefix. As a const it is also copied into callers at compile time.
    /// </summary>
    public const string AssetFontPrefix = "asset:";

    /// <summary>The 29 element types.</summary>
    public static readonly HashSet<string> ElementTypes = new(StringComparer.Ordinal)
    {
        "text", "pill", "card", "stat", "checklist", "image", "logo", "phone", "button", "strike",
        "shape", "bar", "profile", "chat", "engagement", "reactions", "discount", "pricing",
        "notification", "browser", "chart", "ring", "journey", "compare", "countdown", "poll",
        "quote", "visualizer", "location",
    };

    /// <summary>Element-specific enumerated props (`*` applies to every element type).</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, HashSet<string>>> Choices = new Dictionary<string, IReadOnlyDictionary<string, HashSet<string>>>
    {
        ["*"] = new Dictionary<string, HashSet<string>>
        {
            ["theme"] = new(StringComparer.Ordinal) { "light", "dark", "glass", "brand", "none" },
            ["format"] = new(StringComparer.Ordinal) { "compact", "full", "plain", "number", "mm:ss", "hh:mm:ss" },
        },
        ["chat"] = new Dictionary<string, HashSet<string>> { ["animation"] = new(StringComparer.Ordinal) { "pop", "slide", "fade" } },
        ["engagement"] = new Dictionary<string, HashSet<string>> { ["layout"] = new(StringComparer.Ordinal) { "horizontal", "vertical" } },
        ["reactions"] = new Dictionary<string, HashSet<string>> { ["direction"] = new(StringComparer.Ordinal) { "up", "down", "left", "right" } },
        ["discount"] = new Dictionary<string, HashSet<string>> { ["shape"] = new(StringComparer.Ordinal) { "burst", "circle", "square", "tag", "ribbon" } },
        ["notification"] = new Dictionary<string, HashSet<string>>
        {
            ["kind"] = new(StringComparer.Ordinal) { "app", "message", "purchase", "success", "warning", "like", "follow", "payment", "email" },
            ["position"] = new(StringComparer.Ordinal) { "top", "center", "bottom" },
        },
        ["chart"] = new Dictionary<string, HashSet<string>> { ["orientation"] = new(StringComparer.Ordinal) { "vertical", "horizontal" } },
        ["journey"] = new Dictionary<string, HashSet<string>> { ["orientation"] = new(StringComparer.Ordinal) { "vertical", "horizontal" } },
        ["compare"] = new Dictionary<string, HashSet<string>>
        {
            ["direction"] = new(StringComparer.Ordinal) { "horizontal", "vertical" },
            ["divider"] = new(StringComparer.Ordinal) { "handle", "line", "none" },
        },
        ["countdown"] = new Dictionary<string, HashSet<string>> { ["style"] = new(StringComparer.Ordinal) { "ring", "box", "plain" } },
        ["quote"] = new Dictionary<string, HashSet<string>>
        {
            ["mark"] = new(StringComparer.Ordinal) { "classic", "badge", "none" },
            ["align"] = new(StringComparer.Ordinal) { "left", "center" },
        },
        ["visualizer"] = new Dictionary<string, HashSet<string>>
        {
            ["style"] = new(StringComparer.Ordinal) { "bars", "mirror", "wave", "circle" },
            ["source"] = new(StringComparer.Ordinal) { "simulated", "soundtrack" },
        },
        ["location"] = new Dictionary<string, HashSet<string>>
        {
            ["variant"] = new(StringComparer.Ordinal) { "card", "tag" },
            ["pin"] = new(StringComparer.Ordinal) { "pin", "dot", "flag" },
        },
    };

    /// <summary>Time-valued props.</summary>
    public static readonly string[] PropTimes = { "strikeAt", "countAt", "fillAt", "followAt", "zoomAt", "scrollAt", "sweepAt", "revealAt" };

    /// <summary>Screen-item kinds (a phone element's own little scene).</summary>
    public static readonly HashSet<string> ScreenElementTypes = new(StringComparer.Ordinal) { "text", "image", "progress", "quiz", "tabs" };

    /// <summary>
    /// Eighteen presets. Eleven of them (fade, rise, slide-left, pop, wipe, count-up, float,
    /// zoom-in, zoom-out, blur, spin) also appear in ExitPresets, while the enter-* directions,
    /// bounce, drop and typewriter appear only here, so one name can pass this set and fail the
    /// other.
    /// </summary>
    public static readonly HashSet<string> AnimationPresets = new(StringComparer.Ordinal)
    {
        "fade", "rise", "slide-left", "pop", "wipe", "count-up", "float", "zoom-in", "zoom-out",
        "enter-bottom", "enter-top", "enter-left", "enter-right", "bounce", "drop", "spin", "blur", "typewriter",
    };
    /// <summary>
    /// Fifteen presets. The four exit-* directions appear only here, so checking an exit value
    /// against AnimationPresets instead would admit enter-bottom and reject exit-up.
    /// </summary>
    public static readonly HashSet<string> ExitPresets = new(StringComparer.Ordinal)
    {
        "fade", "rise", "slide-left", "pop", "wipe", "count-up", "float", "zoom-out", "zoom-in",
        "exit-up", "exit-down", "exit-left", "exit-right", "blur", "spin",
    };
    /// <summary>
    /// Six looping presets. Float and spin also sit in both AnimationPresets and ExitPresets, so a
    /// name alone does not show which of the three sets it belongs to and has to be checked against
    /// the set for the field it sits in.
    /// </summary>
    public static readonly HashSet<string> LoopPresets = new(StringComparer.Ordinal) { "pulse", "breathe", "wiggle", "float", "shake", "spin" };
    /// <summary>
    /// Separate from the "circle" values in Choices for discount shape and visualizer style; adding
    /// a shape here does not widen those per-type lists.
    /// </summary>
    public static readonly HashSet<string> Shapes = new(StringComparer.Ordinal) { "rect", "circle", "line" };
    /// <summary>
    /// Exactly three names; with ordinal matching, any other spelling or casing is not a member.
    /// </summary>
    public static readonly HashSet<string> Icons = new(StringComparer.Ordinal) { "shield", "scales", "compass" };

    /// <summary>Bundled display faces. <c>asset:&lt;id&gt;</c> references a brand-kit font asset instead.</summary>
    public static readonly HashSet<string> Fonts = new(StringComparer.Ordinal)
    {
        "Inter-Regular", "Inter-Medium", "Inter-SemiBold", "Inter-Bold", "Inter-ExtraBold", "Inter-Black",
        "InterDisplay-Regular", "InterDisplay-Medium", "InterDisplay-SemiBold", "InterDisplay-Bold", "InterDisplay-ExtraBold", "InterDisplay-Black",
    };

    /// <summary>The required props per element type.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> RequiredFields = new Dictionary<string, string[]>
    {
        ["text"] = new[] { "text" }, ["pill"] = new[] { "text" }, ["card"] = new[] { "title" }, ["stat"] = new[] { "value" },
        ["checklist"] = new[] { "items" }, ["image"] = new[] { "assetId" }, ["phone"] = new[] { "screen" }, ["logo"] = Array.Empty<string>(),
        ["button"] = new[] { "text" }, ["strike"] = new[] { "items" }, ["shape"] = Array.Empty<string>(), ["bar"] = Array.Empty<string>(),
        ["profile"] = new[] { "name" }, ["chat"] = new[] { "items" }, ["engagement"] = new[] { "items" }, ["reactions"] = Array.Empty<string>(),
        ["discount"] = Array.Empty<string>(), ["pricing"] = Array.Empty<string>(), ["notification"] = new[] { "title" }, ["browser"] = Array.Empty<string>(),
        ["chart"] = new[] { "items" }, ["ring"] = Array.Empty<string>(), ["journey"] = new[] { "items" }, ["compare"] = Array.Empty<string>(),
        ["countdown"] = Array.Empty<string>(), ["poll"] = new[] { "question", "items" }, ["quote"] = new[] { "text" }, ["visualizer"] = Array.Empty<string>(),
        ["location"] = new[] { "name" }, ["progress"] = Array.Empty<string>(), ["quiz"] = new[] { "question", "options" }, ["tabs"] = new[] { "items" },
    };

    /// <summary>background.preset.</summary>
    public static readonly HashSet<string> BackgroundPresets = new(StringComparer.Ordinal) { "solid", "gradient", "blueprint" };
    /// <summary>music.preset vocabulary.</summary>
    public static readonly HashSet<string> MusicPresets = new(StringComparer.Ordinal) { "none", "ambient-pulse" };
}
