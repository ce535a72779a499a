using Dorravel.Workspace.Abstractions.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Platform;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    // brand -> { "colors": {...}, "fonts": {...}, "kitFonts": [ "font/display" ], "logo": { "assetId": ... } }
    private static Dictionary<string, object> BrandSection(
        Dictionary<string, object>? kit,
        Dictionary<Guid, string> usable,
        HashSet<Guid> used,
        List<string> problems)
    {
        // Fresh copies of the defaults, so the kit's overrides below never touch the shared
        // tables.
        var colors = DefaultColors.ToDictionary(pair => pair.Key, pair => (object)pair.Value);
        var fonts = DefaultFonts.ToDictionary(pair => pair.Key, pair => (object)pair.Value);
        var kitFonts = new List<string>();
        if (kit is not null)
        {
            foreach (var (name, value) in VideoStudioJson.Get(kit, "Colors") as Dictionary<string, object?> ?? new())
            {
                colors[name] = value!;
            }
            foreach (var (slot, value) in VideoStudioJson.Get(kit, "Fonts") as Dictionary<string, object?> ?? new())
            {
                fonts[slot] = value!;
                // kitFonts lists only the slots the kit itself set, in the kit's order, even when
                // a value equals the default.
                kitFonts.Add(slot);
            }
        }

        // A font that is a file of the brand kit counts as used; any other has to be one the worker has.
        foreach (var (slot, value) in fonts)
        {
            // A slot the kit set to null or to a non-string becomes "", which then has to be in
            // the worker's font list.
            var family = value as string ?? "";
            if (family.StartsWith("asset:", StringComparison.Ordinal))
            {
                // The six characters cut off are the "asset:" prefix, so "asset:<guid>" must name
                // a row of this project or its brand kit whose kind is FONT.
                if (Guid.TryParse(family[6..], out var fontId) && usable.GetValueOrDefault(fontId) == "FONT")
                {
                    used.Add(fontId);
                }
                else
                {
                    problems.Add($"brand: the font file for {slot} is missing");
                }
            }
            else if (!TimelineSchema.Fonts.Contains(family))
            {
                problems.Add($"brand: the worker has no font '{value}' ({slot})");
            }
        }

        var section = new Dictionary<string, object?> { ["colors"] = colors, ["fonts"] = fonts, ["kitFonts"] = kitFonts };
        if (kit is not null)
        {
            var logo = GuidOf(kit, "LogoAsset");
            if (logo is not null)
            {
                // A logo that is not an IMAGE is reported and left out of the section, so "logo"
                // exists only when it can be rendered.
                if (usable.GetValueOrDefault(logo.Value) != "IMAGE")
                {
                    problems.Add($"brand: logo asset {logo} is missing");
                }
                else
                {
                    used.Add(logo.Value);
                    section["logo"] = new Dictionary<string, object?> { ["assetId"] = logo.Value.ToString() };
                }
            }
        }
        return section;
    }

    // An animation with its "at" moved from the scene's time to the project's: the scene's start
    // is added to it. Without an "at" it takes the default; without either there is no animation (null).
    private static Dictionary<string, object?>? AbsoluteAnimation(JsonElement animation, double sceneStart, double? defaultAt)
    {
        if (animation.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Only "at" and "At" are removed before the shifted value is written back under "at".
        var result = (Dictionary<string, object?>)VideoStudioJson.ToClr(animation)!;
        var at = result.FirstOrDefault(pair => string.Equals(pair.Key, "at", StringComparison.OrdinalIgnoreCase)).Value;
        result.Remove("at");
        result.Remove("At");
        if (at is not null)
        {
            // A scene starting at 4 s with "at": 1.5 gives 5.5 s on the project's clock. The
            // default is used as it is, without the scene's start.
            result["at"] = Sec(sceneStart + (double)VideoStudioJson.ToDecimal(at));
        }
        else if (defaultAt is not null)
        {
            result["at"] = Sec(defaultAt.Value);
        }
        else
        {
            return null;
        }
        return result;
    }

    private async Task<Dictionary<Guid, string>> UsableAssets(ProjectScope project)
    {
        var rows = await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [InProject(project)]);
        var brandKit = GuidOf(project.Row, "BrandKit");
        if (brandKit is not null)
        {
            rows.AddRange(await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("BrandKit", brandKit.Value)]));
        }
        // Project rows come first, so when an id is also in the brand kit, the project row's Kind
        // wins. A missing Kind becomes "", which matches no kind check.
        return rows.GroupBy(RowId).ToDictionary(group => group.Key, group => Text(group.First(), "Kind") ?? "");
    }

    // An element, written by someone else. A misspelt name would come out as nothing on the
    // video, silently. This is the one place that tells the writer the name is wrong instead.
    private static void ValidateElement(string? type, JsonElement? props, JsonElement? fadeIn, JsonElement? fadeOut,
        string where, Dictionary<Guid, string> assets, List<string> problems, bool inScreen = false)
    {
        var schema = inScreen ? TimelineSchema.ScreenElementTypes : TimelineSchema.ElementTypes;
        // An unknown type stops here, so neither its props nor its animations are checked.
        if (string.IsNullOrWhiteSpace(type) || !schema.Contains(type))
        {
            problems.Add($"{where}: unknown element type '{type}'{(inScreen ? " on a phone screen" : "")} (use {string.Join(", ", schema)})");
            return;
        }
        var fields = props ?? default;
        // A missing or null Props is let through to the required-field check, which then reports
        // every required field.
        if (fields.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Null))
        {
            problems.Add($"{where}: Props must be an object");
            return;
        }
        foreach (var name in TimelineSchema.RequiredFields[type])
        {
            // A field counts as missing when it is absent, null, or a string that is blank.
            if (fields.ValueKind != JsonValueKind.Object || !TryProp(fields, name, out var value)
                || value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()))
            {
                problems.Add($"{where} ({type}): needs '{name}'");
            }
        }
        if (fields.ValueKind == JsonValueKind.Object)
        {
            if (type == "card" && TryProp(fields, "icon", out var icon) && icon.ValueKind == JsonValueKind.String && !TimelineSchema.Icons.Contains(icon.GetString() ?? ""))
            {
                problems.Add($"{where} (card): no icon '{icon.GetString()}' (use {string.Join(", ", TimelineSchema.Icons)})");
            }
            if (type == "shape" && TryProp(fields, "shape", out var shape) && !TimelineSchema.Shapes.Contains(shape.ValueKind == JsonValueKind.String ? shape.GetString() ?? "" : ""))
            {
                problems.Add($"{where} (shape): no shape '{shape}' (use {string.Join(", ", TimelineSchema.Shapes)})");
            }
            // A loop is the element's own motion for as long as the element is on screen. Beyond
            // its preset, only its speed and amount are checked here.
            if (!inScreen && TryProp(fields, "loop", out var loop) && loop.ValueKind != JsonValueKind.Null)
            {
                if (loop.ValueKind != JsonValueKind.Object || !TryProp(loop, "preset", out var preset)
                    || preset.ValueKind != JsonValueKind.String || !TimelineSchema.LoopPresets.Contains(preset.GetString() ?? ""))
                {
                    problems.Add($"{where}: 'loop' needs a preset ({string.Join(", ", TimelineSchema.LoopPresets)})");
                }
                else
                {
                    foreach (var field in new[] { "speed", "amount" })
                    {
                        if (TryProp(loop, field, out var number) && (number.ValueKind != JsonValueKind.Number || number.GetDouble() <= 0))
                        {
                            problems.Add($"{where}: loop '{field}' must be a number above 0");
                        }
                    }
                }
            }
            // Every field that names a font (`font` and every `<name>Font`), on a phone screen as
            // well: a worker font, display, body or one of the brand kit's font files.
            foreach (var field in fields.EnumerateObject().Where(prop => IsFontField(prop.Name) && prop.Value.ValueKind == JsonValueKind.String))
            {
                var value = field.Value.GetString() ?? "";
                if (value is not ("display" or "body") && !TimelineSchema.Fonts.Contains(value)
                    && !(value.StartsWith("asset:", StringComparison.Ordinal) && Guid.TryParse(value[6..], out var fontId) && assets.GetValueOrDefault(fontId) == "FONT"))
                {
                    problems.Add($"{where} ({type}): {field.Name} '{value}' is not a font (a worker font, display, body or one of the brand kit's font files)");
                }
            }
            // Other presentation options are plain names too: the type's own choices, else the
            // shared ones. Every `<name>AssetId` has to be an image.
            foreach (var field in fields.EnumerateObject())
            {
                var name = field.Name;
                HashSet<string>? allowed = null;
                if (TimelineSchema.Choices.TryGetValue(type, out var options) && options.TryGetValue(name, out var choice))
                {
                    allowed = choice;
                }
                else if (type is not ("text" or "pill" or "card" or "stat" or "logo" or "checklist" or "image" or "phone" or "shape" or "button" or "strike" or "bar") && TimelineSchema.Choices["*"].TryGetValue(name, out var shared))
                {
                    allowed = shared;
                }
                if (allowed is not null && field.Value.ValueKind == JsonValueKind.String && !allowed.Contains(field.Value.GetString() ?? ""))
                {
                    problems.Add($"{where} ({type}): '{name}' can't be '{field.Value.GetString()}' (use {string.Join(", ", allowed)})");
                }
                // Only string values are checked here. A non-string <name>AssetId is left alone.
                if (name.EndsWith("AssetId", StringComparison.Ordinal) && field.Value.ValueKind == JsonValueKind.String && !(Guid.TryParse(field.Value.GetString(), out var id) && assets.GetValueOrDefault(id) == "IMAGE"))
                {
                    problems.Add($"{where} ({type}): {name} {field.Value.GetString()} is not an image of this project or its brand kit");
                }
            }
            // A browser frame's image is an asset: in the project or in its brand kit, same as
            // a resize scene's assetId.
            if ((type == "browser" || type == "location") && TryProp(fields, "assetId", out var assetId) && assetId.ValueKind == JsonValueKind.String && !(Guid.TryParse(assetId.GetString(), out var frameAsset) && assets.GetValueOrDefault(frameAsset) == "IMAGE"))
            {
                problems.Add($"{where} ({type}): asset {assetId.GetString()} is not an image of this project or its brand kit");
            }
            // A standalone image element's picture comes from the library: in the project or in
            // its brand kit, same as a resize scene's and a browser frame's.
            if (type == "image" && TryProp(fields, "assetId", out var imageAssetId) && !(Guid.TryParse(imageAssetId.ValueKind == JsonValueKind.String ? imageAssetId.GetString() : "", out var imageId) && assets.GetValueOrDefault(imageId) == "IMAGE"))
            {
                problems.Add($"{where} (image): asset {imageAssetId} is not an image of this project or its brand kit");
            }
            // What fills a phone's screen is a list of elements, each checked against the
            // element types a screen may hold.
            if (type == "phone" && TryProp(fields, "screen", out var screen))
            {
                if (screen.ValueKind != JsonValueKind.Array)
                {
                    problems.Add($"{where} (phone): 'screen' must be a list of elements");
                }
                else
                {
                    var index = 0;
                    foreach (var inner in screen.EnumerateArray())
                    {
                        // Screen positions in messages count from 1.
                        index++;
                        var innerType = inner.ValueKind == JsonValueKind.Object && TryProp(inner, "type", out var innerName) && innerName.ValueKind == JsonValueKind.String ? innerName.GetString() : null;
                        var innerIn = inner.ValueKind == JsonValueKind.Object && TryProp(inner, "in", out var element) ? (JsonElement?)element : null;
                        var innerOut = inner.ValueKind == JsonValueKind.Object && TryProp(inner, "out", out var exit) ? (JsonElement?)exit : null;
                        // The screen item is passed as its own Props, so its "type", "in" and
                        // "out" sit next to its fields.
                        ValidateElement(innerType, inner, innerIn, innerOut, $"{where} screen {index}", assets, problems, inScreen: true);
                    }
                }
            }
        }
        CheckAnimation(fadeIn, where + " in", TimelineSchema.AnimationPresets, problems);
        CheckAnimation(fadeOut, where + " out", TimelineSchema.ExitPresets, problems);
        // typewriter types one piece of text out by its characters, so it is text's entrance and nothing else;
        if (type != "text" && fadeIn is { ValueKind: JsonValueKind.Object } animation
            && TryProp(animation, "preset", out var entrance) && entrance.ValueKind == JsonValueKind.String && entrance.GetString() == "typewriter")
        {
            problems.Add($"{where} ({type}): the typewriter entrance is for text only");
        }
    }

    private static void CheckMusicNumber(JsonElement music, string field, double min, double max, List<string> problems)
    {
        if (TryProp(music, field, out var value) && (value.ValueKind != JsonValueKind.Number || value.GetDouble() < min || value.GetDouble() > max))
        {
            // double.MinValue and double.MaxValue mean no bound, and that side is left out of the
            // message. With min 0 and max 1 it reads "must be a number from 0 up to 1".
            problems.Add($"music: '{field}' must be a number{(min > double.MinValue ? $" from {min}" : "")}{(max < double.MaxValue ? $" up to {max}" : "")}");
        }
    }

    // An entrance or an exit: a known preset, and seconds that are 0 or more.
    private static void CheckAnimation(JsonElement? animation, string where, HashSet<string> presets, List<string> problems)
    {
        // Anything other than an object, null included, is ignored rather than reported.
        if (animation is not { ValueKind: JsonValueKind.Object } value)
        {
            return;
        }
        // A missing preset is allowed. Only a preset that is present has to be known.
        if (TryProp(value, "preset", out var preset) && (preset.ValueKind != JsonValueKind.String || !presets.Contains(preset.GetString() ?? "")))
        {
            problems.Add($"{where}: unknown preset '{preset}' (use {string.Join(", ", presets)})");
        }
        foreach (var field in new[] { "at", "duration" })
        {
            if (TryProp(value, field, out var number) && (number.ValueKind != JsonValueKind.Number || number.GetDouble() < 0))
            {
                problems.Add($"{where}: '{field}' must be seconds, 0 or more");
            }
        }
    }

    // A typography name that decides a typeface rather than a weight: `font` and every
    // `<name>Font` slot.
    private static bool IsFontField(string name) => name == "font" || (name.EndsWith("Font", StringComparison.Ordinal) && name.Length > 4);

    // A name in a JSON object, whatever its case.
    private static bool TryProp(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    // Every assetId a timeline points at, without saying what for: the project has to own each
    // of them, whatever kind of scene or element it is on.
    private static void CollectAssetIds(JsonElement element, HashSet<Guid> found)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // "assetId" matches in any case, but the "AssetId" suffix must match exactly.
                    if ((string.Equals(property.Name, "assetId", StringComparison.OrdinalIgnoreCase) || property.Name.EndsWith("AssetId", StringComparison.Ordinal))
                        && property.Value.ValueKind == JsonValueKind.String
                        && Guid.TryParse(property.Value.GetString(), out var id))
                    {
                        found.Add(id);
                    }
                    else
                    {
                        // A matching name whose value is not a parseable Guid still goes through
                        // recursion. Repeated ids collapse in the set.
                        CollectAssetIds(property.Value, found);
                    }
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    CollectAssetIds(item, found);
                }
                break;
        }
    }
}
