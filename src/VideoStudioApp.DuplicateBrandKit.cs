/*
 * Copies a brand kit row together with its assets and motion elements, giving the copy a unique
 * name and pointing its asset references at the new asset rows. The kit is inserted first, then
 * each asset, with old-to-new asset ids recorded in a map. That map rewrites the logo link, the
 * kit's font groups and each motion element's Props, In and Out groups. If any step after the kit
 * insert throws, the rows created so far are deleted and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Models;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp
{
    public Task<APIResult> DuplicateBrandKit(object obj) => Run(nameof(DuplicateBrandKit), async () =>
    {
        await RequireManager();
        var userId = await RequireUser();
        var input = VideoStudioJson.Read<DuplicateBrandKitModel>(obj) ?? new DuplicateBrandKitModel();

        var source = await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", ParseId(input.BrandKitId, nameof(input.BrandKitId)));
        if (source == null)
        {
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.BrandKitId));
        }

        // Names are trimmed and compared case-insensitively, so an existing "Promo " blocks a new
        // "promo".
        var existingNames = (await Query("HWS_APP_VIDEO_STUDIO_BRAND_KITS"))
            .Select(row => Text(row, "Name")?.Trim() ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var providedName = Blank(input.Name);
        // An explicit name that collides is rejected outright rather than given a numbered suffix.
        if (providedName != null && existingNames.Contains(providedName))
        {
            throw Fail(ErrorCodes.Get().VideoStudioApp().BRAND_KIT_NAME_TAKEN, providedName);
        }

        var newName = providedName ?? Text(source, "Name") + " (copy)";
        if (providedName == null)
        {
            // Example: if "Promo (copy)" and "Promo (copy 2)" both exist, the loop tries "(copy
            // 2)", then settles on "Promo (copy 3)".
            var suffix = 2;
            while (existingNames.Contains(newName))
            {
                newName = Text(source, "Name") + " (copy " + suffix + ")";
                suffix++;
            }
        }

        // LogoAsset is left out here because it must point at a copied asset, and Fonts and
        // Typography are copied verbatim for now and overwritten once the asset map exists. The
        // copy is always marked active, whatever the source's state.
        var newKitId = await Insert("HWS_APP_VIDEO_STUDIO_BRAND_KITS", new Dictionary<string, object?>
        {
            ["Name"] = newName,
            ["Description"] = Text(source, "Description"),
            ["Colors"] = VideoStudioJson.Get(source, "Colors") is { } colorsValue ? VideoStudioJson.Serialize(colorsValue) : null,
            ["Fonts"] = VideoStudioJson.Get(source, "Fonts") is { } fontsValue ? VideoStudioJson.Serialize(fontsValue) : null,
            ["Palette"] = VideoStudioJson.Get(source, "Palette") is { } paletteValue ? VideoStudioJson.Serialize(paletteValue) : null,
            ["Typography"] = VideoStudioJson.Get(source, "Typography") is { } typographyValue ? VideoStudioJson.Serialize(typographyValue) : null,
            ["Foundations"] = VideoStudioJson.Get(source, "Foundations") is { } foundationsValue ? VideoStudioJson.Serialize(foundationsValue) : null,
            ["DefaultVoice"] = Text(source, "DefaultVoice"),
            ["Glossary"] = GuidOf(source, "Glossary"),
            ["IsActive"] = true
        }, userId);

        // These lists record every inserted id so the catch block can remove exactly what this
        // call created.
        var newAssetIds = new List<Guid>();
        var newElementIds = new List<Guid>();
        try
        {
            // Assets first so the remapped column values on motion elements
            // can reference real rows.
            var assetIdMap = new Dictionary<Guid, Guid>();
            foreach (var sourceAsset in await Query("HWS_APP_VIDEO_STUDIO_ASSETS",
                [Eq("BrandKit", RowId(source))]))
            {
                // Columns in StandardColumns are dropped so the copy does not carry the source
                // row's values for them.
                var fields = sourceAsset.Where(pair => !StandardColumns.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                fields["BrandKit"] = newKitId;
                var newAssetId = await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", fields, userId);
                newAssetIds.Add(newAssetId);
                assetIdMap[RowId(sourceAsset)] = newAssetId;
            }

            var remappedKitFields = new Dictionary<string, object?>();
            // The logo is relinked only if it was one of this kit's own assets; otherwise the copy
            // has no logo.
            if (GuidOf(source, "LogoAsset") is { } sourceLogoId && assetIdMap.TryGetValue(sourceLogoId, out var newLogoId))
            {
                remappedKitFields["LogoAsset"] = newLogoId;
            }
            foreach (var groupColumn in new[] { "Fonts", "Typography" })
            {
                if (VideoStudioJson.Get(source, groupColumn) is { } groupValue)
                {
                    remappedKitFields[groupColumn] = VideoStudioJson.Serialize(RemapKitFonts(groupValue, assetIdMap));
                }
            }
            // The update is skipped when there is nothing to relink.
            if (remappedKitFields.Count > 0)
            {
                await Update("HWS_APP_VIDEO_STUDIO_BRAND_KITS", newKitId, remappedKitFields);
            }

            foreach (var sourceElement in await Query("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS",
                [Eq("BrandKit", RowId(source))]))
            {
                var fields = sourceElement.Where(pair => !StandardColumns.Contains(pair.Key))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                fields["BrandKit"] = newKitId;
                foreach (var groupColumn in new[] { "Props", "In", "Out" })
                {
                    // A missing or null group is written as an explicit null.
                    fields[groupColumn] = fields.GetValueOrDefault(groupColumn) is { } groupValue
                        ? VideoStudioJson.Serialize(RemapAssetIds(groupValue, assetIdMap))
                        : null;
                }
                newElementIds.Add(await Insert("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", fields, userId));
            }
        }
        catch (Exception)
        {
            // Rows are removed in dependency order: elements, then assets, then the kit itself.
            // The kit insert happens before the try, so it is always deleted here.
            await DeleteRows("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", newElementIds);
            await DeleteRows("HWS_APP_VIDEO_STUDIO_ASSETS", newAssetIds);
            await Db(Actions.Get().Provider().Database().DeleteRecordById,
                new DeleteRecordByIdModel { Collection = "HWS_APP_VIDEO_STUDIO_BRAND_KITS", Id = newKitId });
            // A bare throw rethrows the original exception with its stack trace kept.
            throw;
        }

        return SuccessCodes.Get().VideoStudioApp().BRAND_KIT_DUPLICATED.GetAPIResult(
            new Dictionary<string, object?> { ["Id"] = newKitId }
        );
    });
}
