/*
 * Creates, updates and deletes brand kits, and validates the theme data they hold. SaveBrandKit
 * reads a loosely typed input and writes a field only when the input carries it, so an update can
 * send just the fields that change. It keeps paired columns in step: a Palette list yields the
 * Colors role map and a Typography list yields the Fonts role map, while a bare Colors or Fonts
 * map on an existing kit rewrites the stored palette or type scale. A logo asset is tagged after
 * the kit row is written, so a new kit's id is known by then. DeleteBrandKit refuses while
 * projects without a DeletedOn date point at the kit, removes the kit's motion elements, assets
 * and row, and then removes stored objects that no asset row still names.
 */
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Models;
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio;

/// Brand kits: named colours, logo and fonts.
public partial class VideoStudioApp
{
    /// <summary>Creates a kit when data has no Id, otherwise updates it.</summary>
    public Task<APIResult> SaveBrandKit(object? obj) => Run(nameof(SaveBrandKit), async () =>
    {
        await RequireManager();
        // The user id is used only when a new kit row is inserted.
        var userId = await RequireUser();
        var input = VideoStudioJson.Read<SaveBrandKitModel>(obj) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID);
        // A blank or whitespace Id means create; any other Id must parse and name an existing kit
        // row, or NOT_FOUND is raised.
        var creating = string.IsNullOrWhiteSpace(input.Id);
        Guid? id = creating ? null : ParseId(input.Id, nameof(input.Id));
        // The existing row is kept so a Colors-only or Fonts-only update can rebuild the stored
        // palette or scale, and so CheckedVoice can see the previous voice.
        var stored = id is null ? null : await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", id.Value);
        if (id is not null && stored is null)
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.Id));

        // Holds only the columns being written; a key absent here is not passed to Insert or
        // Update.
        var data = new Dictionary<string, object?>();
        Guid? logoToAdopt = null;

        // Names are compared trimmed and case-insensitively against every kit except this one; on
        // create id is null, so every row counts. Saving "Acme" when a row holds "acme " fails
        // with BRAND_KIT_NAME_TAKEN.
        var name = input.Name?.Trim() ?? "";
        // An empty name on update leaves the stored name as it is; on create it is required.
        if (name.Length > 0)
        {
            if ((await Query("HWS_APP_VIDEO_STUDIO_BRAND_KITS")).Any(row =>
                    RowId(row) != id && string.Equals(Text(row, "Name")?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                throw Fail(ErrorCodes.Get().VideoStudioApp().BRAND_KIT_NAME_TAKEN, name);
            data["Name"] = name;
        }
        else if (creating)
            throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, nameof(input.Name));

        if (input.Description is not null)
            data["Description"] = input.Description.Trim();

        // When both Palette and Colors are sent, Palette wins and Colors is ignored. An explicit
        // null palette gives a null canonical value, which clears both Palette and Colors.
        if (input.Palette is { } palette)
        {
            var (canonical, roles) = CheckPalette(palette);
            data["Palette"] = canonical;
            data["Colors"] = canonical is null ? null : VideoStudioJson.Serialize(roles);
        }
        else if (input.Colors is { } colors)
        {
            // On create there is no stored palette, so only the Colors map is written.
            data["Colors"] = CheckColors(colors);
            // the swatch list follows the named roles
            if (stored is not null)
            {
                // If PaletteWithColors returns null, the stored palette is left unchanged.
                var paletteJson = PaletteWithColors(VideoStudioJson.Get(stored, "Palette"), StringMap(data["Colors"] as string));
                if (paletteJson is not null) data["Palette"] = paletteJson;
            }
        }

        // Kit font ids are looked up for the kit being saved, with a null id on create; both font
        // checks below accept these ids as families.
        var kitFonts = await KitFontIds(id);
        if (input.Typography is { } typography)
        {
            var (canonical, roles) = CheckTypography(typography, kitFonts);
            data["Typography"] = canonical;
            // Fonts is cleared when the scale is cleared or when no scale key maps to a theme font
            // role.
            data["Fonts"] = canonical is null || roles.Count == 0 ? null : VideoStudioJson.Serialize(roles);
        }
        else if (input.Fonts is { } fonts)
        {
            data["Fonts"] = CheckFonts(fonts, kitFonts);
            // the type scale follows the named roles
            if (stored is not null)
            {
                var scale = TypographyWithFonts(VideoStudioJson.Get(stored, "Typography"), StringMap(data["Fonts"] as string));
                if (scale is not null) data["Typography"] = scale;
            }
        }
        if (input.Foundations is { } foundations)
            data["Foundations"] = CheckFoundations(foundations);
        if (input.DefaultVoice is not null)
            data["DefaultVoice"] = await CheckedVoice(input.DefaultVoice, stored is null ? null : Text(stored, "DefaultVoice"));
        if (input.IsActive is not null) data["IsActive"] = input.IsActive.Value;
        // An empty or whitespace GlossaryId clears the link; any other value must resolve through
        // RequireGlossary.
        if (input.GlossaryId is not null)
            data["Glossary"] = string.IsNullOrWhiteSpace(input.GlossaryId)
                ? null : RowId(await RequireGlossary(input.GlossaryId));
        if (input.LogoAssetId is not null)
        {
            // A blank LogoAssetId clears the logo; otherwise the asset must exist, be of Kind
            // IMAGE, and be either unclaimed or already claimed by this kit.
            if (string.IsNullOrWhiteSpace(input.LogoAssetId))
                data["LogoAsset"] = null;
            else
            {
                var assetId = ParseId(input.LogoAssetId, nameof(input.LogoAssetId));
                var row = await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", assetId)
                    ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.LogoAssetId));
                // an asset that no kit claims yet is adopted by this one
                var claimant = GuidOf(row, "BrandKit");
                // Adoption is marked only for an unclaimed asset. On create id is null, so an
                // asset already claimed by any kit is rejected below.
                logoToAdopt = claimant is null ? assetId : null;
                if (Text(row, "Kind") != "IMAGE" || (claimant is not null && claimant != id))
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, nameof(input.LogoAssetId));
                data["LogoAsset"] = assetId;
            }
        }

        if (creating)
        {
            // A new kit is active unless the input set IsActive.
            data.TryAdd("IsActive", true);
            id = await Insert("HWS_APP_VIDEO_STUDIO_BRAND_KITS", data, userId);
        }
        else
            await Update("HWS_APP_VIDEO_STUDIO_BRAND_KITS", id!.Value, data);

        // the logo asset is tagged with the kit and marked as a logo
        if (data.GetValueOrDefault("LogoAsset") is Guid logoId && await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", logoId) is { } logoRow)
        {
            // This runs only when LogoAsset was set to an id in this call. BrandKit is written
            // only for an adopted asset, LogoType only when it is empty, and no update is made
            // when neither applies.
            var tags = new Dictionary<string, object?>();
            if (logoToAdopt is not null) tags["BrandKit"] = id;
            if (Text(logoRow, "LogoType") is null) tags["LogoType"] = "LOGO";
            if (tags.Count > 0) await Update("HWS_APP_VIDEO_STUDIO_ASSETS", logoId, tags);
        }

        // On create the returned Id is the one produced by Insert.
        return SuccessCodes.Get().VideoStudioApp().BRAND_KIT_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
    });

    /// <summary>Deletes a kit, its logo and its brand fonts; refuses when projects still use it.</summary>
    public Task<APIResult> DeleteBrandKit(object? obj) => Run(nameof(DeleteBrandKit), async () =>
    {
        await RequireManager();
        // A missing body becomes an empty model, so the id error comes from ParseId rather than
        // from reading.
        var input = VideoStudioJson.Read<BrandKitIdModel>(obj) ?? new();
        var id = ParseId(input.BrandKitId, nameof(input.BrandKitId));
        if (await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", id) is null)
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.BrandKitId));

        var projects = await Query("HWS_APP_VIDEO_STUDIO_PROJECTS", [Eq("BrandKit", id)]);
        // Projects with a DeletedOn date do not block deletion; the error lists at most five names
        // of those that do.
        var live = projects.Where(row => Date(row, "DeletedOn") is null).ToList();
        if (live.Count > 0)
            throw Fail(ErrorCodes.Get().VideoStudioApp().BRAND_KIT_IN_USE, string.Join(", ", live.Select(row => Text(row, "Name")).Take(5)));

        // Assets are read before their rows are deleted so that their object keys are still known
        // afterwards.
        var assets = await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("BrandKit", id)]);
        // motion graphics built from the kit go with it
        await DeleteRows("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", (await Query("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", [Eq("BrandKit", id)])).Select(RowId));
        // Motion elements go first, then the kit's assets, then the kit row itself.
        await DeleteRows("HWS_APP_VIDEO_STUDIO_ASSETS", assets.Select(RowId));
        await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel
        {
            Collection = "HWS_APP_VIDEO_STUDIO_BRAND_KITS",
            Id = id,
        });
        // shared bytes go only when no row, kit or not, still references them
        foreach (var key in assets.Where(OwnsFile).Select(row => Text(row, "ObjectKey")).OfType<string>().Distinct())
        {
            // The kit's own asset rows are already gone, so any row still found for this key
            // belongs elsewhere and the stored object is kept; Distinct stops a key shared by two
            // kit assets from being checked twice.
            if ((await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("ObjectKey", key)])).Count == 0)
                await DeleteStoredObject(key);
        }
        return SuccessCodes.Get().VideoStudioApp().BRAND_KIT_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
    });

    // - reads --------------------------------------------------------------------

    /// <summary>The outward shape of a kit: ids rather than internal links, JSON fields parsed.</summary>
    private static Dictionary<string, object?> BrandKitView(Dictionary<string, object?> row) => new()
    {
        ["Id"] = RowId(row),
        ["Name"] = Text(row, "Name"),
        ["Description"] = Text(row, "Description"),
        ["LogoAssetId"] = GuidOf(row, "LogoAsset"),
        ["Colors"] = VideoStudioJson.Get(row, "Colors"),
        ["Fonts"] = VideoStudioJson.Get(row, "Fonts"),
        ["Palette"] = VideoStudioJson.Get(row, "Palette"),
        ["Typography"] = VideoStudioJson.Get(row, "Typography"),
        ["Foundations"] = VideoStudioJson.Get(row, "Foundations"),
        ["DefaultVoice"] = Text(row, "DefaultVoice"),
        ["GlossaryId"] = GuidOf(row, "Glossary"),
        ["IsActive"] = VideoStudioJson.ToBool(VideoStudioJson.Get(row, "IsActive"), true),
    };

    /// <summary>Checks that id is a brand kit and returns the id.</summary>
    private async Task<Guid> RequireBrandKitId(string? value)
    {
        var id = ParseId(value, "BrandKitId");
        if (await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", id) is null)
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "BrandKitId");
        return id;
    }

    // - theme data --------------------------------------------------------------

    /// <summary>Validates a {role: hex} object and returns it re-serialised.</summary>
    private static string? CheckColors(JsonElement colors)
    {
        // Undefined or null gives null, which clears the column when stored.
        if (colors.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (colors.ValueKind != JsonValueKind.Object)
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Colors");
        foreach (var property in colors.EnumerateObject())
        {
            // Keys are not restricted; each value must be a string that matches HexColor.
            if (property.Value.ValueKind != JsonValueKind.String ||
                !HexColor.IsMatch(property.Value.GetString() ?? ""))
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Colors.{property.Name} must be #RRGGBB");
        }
        // The raw input text is returned as sent, so the hex casing is kept, unlike CheckPalette,
        // which uppercases.
        return colors.GetRawText();
    }

    /// <summary>
    /// Validates a {role: font} object. A value is a font the worker ships or a kit font
    /// file; anything else is refused.
    /// </summary>
    private static string? CheckFonts(JsonElement fonts, ISet<Guid> kitFonts)
    {
        if (fonts.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (fonts.ValueKind != JsonValueKind.Object)
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Fonts");
        foreach (var property in fonts.EnumerateObject())
        {
            // A value that is not a string is checked as an empty family name.
            var family = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? "" : "";
            if (!TimelineSchema.Fonts.Contains(family) && !IsKitFont(family, kitFonts))
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Fonts.{property.Name}: the worker has no font '{family}'");
        }
        return fonts.GetRawText();
    }

    /// <summary>
    /// Validates a palette: a list of named swatches, each with a #RRGGBB colour and an
    /// optional role that may be used once. Returns the canonical JSON plus the derived
    /// role map.
    /// </summary>
    private static (string? Canonical, Dictionary<string, string> Roles) CheckPalette(JsonElement palette)
    {
        var roles = new Dictionary<string, string>(StringComparer.Ordinal);
        if (palette.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return (null, roles);
        // An array longer than MaxPaletteColors is refused before any swatch is read.
        if (palette.ValueKind != JsonValueKind.Array || palette.GetArrayLength() > MaxPaletteColors)
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Palette must be a list of at most {MaxPaletteColors} colours");

        var swatches = new List<Dictionary<string, object?>>();
        var index = 0;
        foreach (var swatch in palette.EnumerateArray())
        {
            var label = $"Palette[{index++}]";
            var name = CheckName(StringProp(swatch, "name"), $"{label}.name");
            // The hex is trimmed and uppercased before matching, so " #ff8800" is stored as
            // "#FF8800".
            var hex = StringProp(swatch, "hex")?.Trim().ToUpperInvariant() ?? "";
            if (!HexColor.IsMatch(hex))
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{label}.hex must be #RRGGBB");
            var role = Blank(StringProp(swatch, "role"));
            if (role is not null)
            {
                if (!PaletteRoles.Contains(role))
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{label}.role must be one of {string.Join(", ", PaletteRoles)}");
                // Roles are compared ordinally, and the map records each role's hex; a second
                // swatch with the same role is refused.
                if (!roles.TryAdd(role, hex))
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{label}.role '{role}' is used twice");
            }
            // A swatch with no role keeps a null role in the stored JSON.
            swatches.Add(new Dictionary<string, object?> { ["name"] = name, ["hex"] = hex, ["role"] = role });
        }
        return (VideoStudioJson.Serialize(swatches), roles);
    }

    /// <summary>
    /// Validates a type scale: named roles that pair a family and weight with a size in
    /// pixels on a 1920-wide frame. The keys "heading", "body" and "caption" also fill the
    /// matching theme font roles.
    /// </summary>
    private static (string? Canonical, Dictionary<string, string> Roles) CheckTypography(JsonElement typography, ISet<Guid> kitFonts)
    {
        var roles = new Dictionary<string, string>(StringComparer.Ordinal);
        if (typography.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return (null, roles);
        if (typography.ValueKind != JsonValueKind.Array || typography.GetArrayLength() > MaxTypeRoles)
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Typography must be a list of at most {MaxTypeRoles} roles");

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var roleItems = new List<Dictionary<string, object?>>();
        var index = 0;
        foreach (var role in typography.EnumerateArray())
        {
            var label = $"Typography[{index++}]";
            var key = StringProp(role, "key")?.Trim() ?? "";
            // Keys must match TypeKey and be unique under an ordinal comparison.
            if (!TypeKey.IsMatch(key) || !seen.Add(key))
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{label}.key must be unique lowercase letters, digits and dashes");
            var title = CheckName(StringProp(role, "label"), $"{label}.label");
            var family = StringProp(role, "family")?.Trim() ?? "";
            var weight = StringProp(role, "weight")?.Trim() ?? "";
            // a kit file family takes no weight in its key
            var kitFont = IsKitFont(family, kitFonts);
            // For a family "Alpha" with weight "Bold" the style is "Alpha-Bold", and both
            // FontFamilies and TimelineSchema.Fonts must accept it. A kit font's style is the
            // family alone, but because && binds tighter than ||, its weight must still be in
            // FontWeights.
            var style = kitFont ? family : $"{family}-{weight}";
            if (!FontWeights.Contains(weight) ||
                !kitFont && (!FontFamilies.Contains(family) || !TimelineSchema.Fonts.Contains(style)))
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{label}: the worker has no font '{style}'");
            // A missing size becomes 0 and is therefore refused.
            var size = NumberProp(role, "size") ?? 0;
            if (size < 8 || size > 400)
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{label}.size must be 8 to 400 (pixels on a 1920-wide frame)");
            // Only keys found in TypeRoleFonts fill a theme font role, and the role's value is the
            // style worked out above.
            if (TypeRoleFonts.TryGetValue(key, out var fontRole))
                roles[fontRole] = style;
            // The size is stored rounded to one decimal place, so 12.34 becomes 12.3.
            roleItems.Add(new Dictionary<string, object?>
            {
                ["key"] = key,
                ["label"] = title,
                ["family"] = family,
                ["weight"] = weight,
                ["size"] = Math.Round(size, 1),
            });
        }
        return (VideoStudioJson.Serialize(roleItems), roles);
    }

    /// <summary>
    /// Validates theme-wide shape tokens, stored at Foundations: a corner radius and a
    /// spacing scale.
    /// </summary>
    private static string? CheckFoundations(JsonElement foundations)
    {
        if (foundations.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (foundations.ValueKind != JsonValueKind.Object)
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Foundations");
        var values = new Dictionary<string, object?>();
        // Radius is optional; when present it must be 0 to 9999 and is rounded to one decimal
        // place.
        var radius = NumberProp(foundations, "radius");
        if (radius is not null)
        {
            if (radius.Value is < 0 or > 9999)
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Foundations.radius must be 0 to 9999");
            values["radius"] = Math.Round(radius.Value, 1);
        }
        // A spacing value that is not an object is ignored rather than refused.
        if (foundations.TryGetProperty("spacing", out var spacing) && spacing.ValueKind == JsonValueKind.Object)
        {
            var spacingValues = new Dictionary<string, object?>();
            foreach (var property in spacing.EnumerateObject())
            {
                // Each spacing key must be one of SpacingKeys, and each value must be a number
                // from 0 to 400.
                if (!SpacingKeys.Contains(property.Name) ||
                    property.Value.ValueKind != JsonValueKind.Number ||
                    property.Value.GetDouble() is < 0 or > 400)
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Foundations.spacing.{property.Name} must be one of {string.Join(", ", SpacingKeys)}, 0 to 400");
                spacingValues[property.Name] = Math.Round(property.Value.GetDouble(), 1);
            }
            values["spacing"] = spacingValues;
        }
        // Only radius and spacing are kept; any other property is dropped, and an empty object is
        // stored as {}.
        return VideoStudioJson.Serialize(values);
    }
}
