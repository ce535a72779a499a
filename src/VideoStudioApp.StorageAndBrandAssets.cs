using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.AI;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.Abstractions.Providers.Media;
using Dorravel.Workspace.App.VideoStudio.Constants;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    // A display name for a folder that stands for a row: the row's name, cut to
    // VideoStudioMedia.MaxFolderNameLength, or its id when it has no name.
    private static string FolderName(Dictionary<string, object?>? row, Guid id)
    {
        var name = row is null ? null : Text(row, "Name")?.Trim();

        // A blank or whitespace-only name falls back to the id.
        if (string.IsNullOrWhiteSpace(name)) return id.ToString();
        if (name.Length <= VideoStudioMedia.MaxFolderNameLength) return name;

        // Trimmed again after the cut, since the cut can end on a space.
        return name[..VideoStudioMedia.MaxFolderNameLength].Trim();
    }

    /// <summary>
    /// Width and height of a JPEG from its first frame header, both null when the bytes hold
    /// no frame header. Segments carry a length, so the scan skips over their contents.
    /// </summary>
    private static (int? Width, int? Height) JpegSize(byte[] b)
    {
        // Bytes 0 and 1 are the start-of-image marker, so the scan begins after them.
        var i = 2;

        // Keeps i + 8 in range, the last byte a frame header is read from. Shorter input gives
        // (null, null).
        while (i + 9 < b.Length)
        {
            // Bytes outside a marker, such as entropy-coded data, are stepped over one at a time.
            if (b[i] != 0xFF) { i++; continue; }

            var marker = b[i + 1];
            if (marker == 0xD8 || marker == 0x01 || marker is >= 0xD0 and <= 0xD7 or 0xFF)
            {
                // Stand-alone markers and padding carry no length field.
                i += marker == 0xFF ? 1 : 2;
                continue;
            }

            // The length is big-endian and counts its own two bytes but not the marker. A segment
            // at i = 2 with length 16 moves the scan to i = 20.
            var length = (b[i + 2] << 8) | b[i + 3];

            // SOF0..SOF15 hold the frame size, except DHT (C4), JPG (C8) and DAC (CC), which
            // share the range but are tables rather than frames.
            if (marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                // A frame header reads FF Cn, a two-byte length, one precision byte, then height
                // and width as big-endian pairs. Height sits at i+5..i+6 and width at i+7..i+8, so
                // bytes 00 64 00 C8 there give Width 200, Height 100.
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            }

            // A length under 2 would not move past the length field itself, so the scan stops
            // instead of looping or going backwards.
            if (length < 2) break;
            i += 2 + length;
        }

        return (null, null);
    }

    /// <summary>
    /// Saves bytes through the Media Provider, in the folder of the project or brand kit.
    /// The key returned is the media's id.
    /// </summary>
    private async Task<string> StoreObject(byte[] bytes, string contentType, Guid? projectId, Guid? brandKitId, string subfolder)
    {
        var folder = await ResolveFolder(projectId, brandKitId, subfolder);
        // The extension is the subtype: "image/png" gives "png", "audio/mpeg" gives "mp3". A type
        // with no slash is taken whole, because IndexOf returns -1.
        var extension = contentType[(contentType.IndexOf('/') + 1)..].Replace("mpeg", "mp3");
        // A fresh Guid as file name means uploads never clash within a folder.
        var name = $"{Guid.NewGuid():N}.{extension}";

        // The stream is disposed at the end of the method, after the upload awaited below has read
        // it.
        using var stream = new MemoryStream(bytes);
        // Headers must exist before ContentType is set, since FormFile stores the content type in
        // its headers.
        var formFile = new FormFile(stream, 0, bytes.Length, "FormFile", name)
        {
            Headers = new HeaderDictionary(),
            ContentType = contentType
        };

        APIResult result;
        try
        {
            result = await _componentContext.Actions.RunFormAction(new DorravelWorkspaceComponentFormActionRequest
            {
                Action = Actions.Get().Provider().Media().UploadMedia,
                Data = new Dictionary<string, object?>
                {
                    ["FileName"] = name,
                    ["Title"] = name,
                    ["FolderId"] = folder,
                    ["Visibility"] = "Private"
                },
                FormFile = formFile
            });
        }
        catch (Exception exception)
        {
            throw StorageError(exception.Message);
        }

        if (!result.Success)
            throw StorageError($"{result.ErrorCode} {result.AdditionalErrorInformation}");

        // The id is returned in the Guid's standard text form, whatever form the provider used.
        return Guid.TryParse(result.Data?.ToString(), out var id)
            ? id.ToString()
            : throw StorageError("the upload returned no media id");
    }

    /// <summary>
    /// The folder a file is stored in: a brand kit's files go to
    /// Video Studio App/Brand kits/&lt;kit&gt;, a project's files to
    /// Video Studio App/&lt;project&gt;/&lt;subfolder&gt;, anything else to the root folder.
    /// </summary>
    private async Task<Guid> ResolveFolder(Guid? projectId, Guid? brandKitId, string subfolder)
    {
        var path = new List<string> { "Video Studio App" };

        if (brandKitId is Guid kitId)
        {
            path.Add("Brand kits");
            // Folder names come from the row's current name. Files uploaded after a kit or project
            // is renamed land in a folder with the new name.
            path.Add(FolderName(await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", kitId), kitId));
        }
        else if (projectId is Guid id)
        {
            path.Add(FolderName(await FindRow("HWS_APP_VIDEO_STUDIO_PROJECTS", id), id));
            path.Add(subfolder);
        }

        // Lookup-then-create for each level runs under the lock. Otherwise two concurrent uploads
        // could both miss a folder and each create one with the same name.
        await FolderLock.WaitAsync();
        try
        {
            Guid? parentId = null;

            foreach (var name in path)
            {
                // Levels are resolved top-down, creating each missing one under its parent.
                parentId = await FindFolder(name, parentId) ?? await CreateFolder(name, parentId);
            }

            // The path always holds at least the root name, so the loop has set parentId.
            return parentId!.Value;
        }
        finally
        {
            FolderLock.Release();
        }
    }

    /// <summary>Null when the parent has no subfolder with that name (names compare ignoring case).</summary>
    private async Task<Guid?> FindFolder(string name, Guid? parentId)
    {
        var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = MediaGetFolders,
            Data = new Dictionary<string, object?>
            {
                ["ParentId"] = parentId,
                ["All"] = false
            }
        });

        if (!result.Success || result.Data is null)
            throw StorageError($"{result.ErrorCode} {result.AdditionalErrorInformation}");

        // Data may come back as a JsonElement or as an object. Both are brought to JSON text so
        // one shape can be read.
        var raw = result.Data is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(result.Data);

        foreach (var folder in JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(raw)
            ?? new List<Dictionary<string, JsonElement>>())
        {
            if (folder.TryGetValue("Name", out var folderName)
                && string.Equals(folderName.ToString(), name, StringComparison.OrdinalIgnoreCase)
                && folder.TryGetValue("Id", out var folderId)
                && Guid.TryParse(folderId.ToString(), out var id))
            {
                // When a parent holds several matching folders, the first one listed wins.
                return id;
            }
        }

        return null;
    }

    private async Task<Guid> CreateFolder(string name, Guid? parentId)
    {
        var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
        {
            Action = MediaCreateFolder,
            Data = new Dictionary<string, object?> { ["Name"] = name, ["ParentId"] = parentId }
        });

        if (result.Success && result.Data is not null)
        {
            var raw = result.Data is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(result.Data);
            var created = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(raw);

            if (created is not null && created.TryGetValue("Id", out var createdId) && Guid.TryParse(createdId.ToString(), out var id))
                return id;
        }

        // Another request may have created the folder between the lookup and here.
        return await FindFolder(name, parentId)
            ?? throw StorageError($"{result.ErrorCode} {result.AdditionalErrorInformation}");
    }

    /// <summary>A link to a stored object; the key is the media's id.</summary>
    private async Task<string> MintUrl(string mediaId)
    {
        // A key that is not a Guid cannot be a media id, so it is reported as not found rather
        // than as a storage failure.
        if (!Guid.TryParse(mediaId, out var id))
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, mediaId);

        APIResult result;
        try
        {
            result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().GetMediaUrlById,
                Data = new GetMediaUrlByIdModel { Id = id }
            });
        }
        catch (Exception exception)
        {
            throw StorageError(exception.Message);
        }

        if (!result.Success)
            throw StorageError($"{result.ErrorCode} {result.AdditionalErrorInformation}");

        // A missing or empty link means the media no longer resolves, and is reported as not
        // found.
        if (result.Data is not string url || url.Length == 0)
            throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, mediaId);

        return url;
    }

    /// <summary>Logs a Media Provider failure and returns the app's storage error.</summary>
    private VideoStudioResultException StorageError(string reason)
    {
        // The provider's reason reaches only the log, after Scrub. The caller receives just the
        // STORAGE_FAILED code.
        _logger.LogWarning("[VideoStudio] Media Provider failed: {Reason}", Scrub(reason));

        return Fail(ErrorCodes.Get().VideoStudioApp().STORAGE_FAILED);
    }

    /// <summary>
    /// Mints a link for a stored object the results carry. A link that cannot be minted comes
    /// back empty rather than failing the request: the stored object exists, only its address
    /// is temporarily missing, and the result keeps its id.
    /// </summary>
    private async Task<string?> TryMintUrl(string? objectKey)
    {
        // No key means nothing to link.
        if (string.IsNullOrWhiteSpace(objectKey)) return null;
        try { return await MintUrl(objectKey); } catch (Exception exception)
        {
            _logger.LogWarning("[VideoStudio] Minting a link for {Key} failed: {Message}", objectKey,
                exception is VideoStudioResultException known ? known.Result.Message : exception.Message);

            return null;
        }
    }

    /// <summary>
    /// A fresh link to an asset's file. Links never appear in stored rows: the asset row keeps
    /// its file's id, and the caller mints the address per response.
    /// </summary>
    private async Task<string?> AssetUrl(Guid? assetId)
    {
        // A missing id or asset row gives no link rather than an error.
        if (assetId is not Guid id || await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", id) is not { } row) return null;

        return await TryMintUrl(Text(row, "ObjectKey"));
    }

    /// <summary>
    /// Removes a stored object. The key is the media's id; a key that is not one is skipped.
    /// A failure is logged rather than raised: the caller has already deleted the rows and
    /// the object becomes orphaned, which is preferable to failing a request that otherwise
    /// succeeded.
    /// </summary>
    private async Task DeleteStoredObject(string objectKey)
    {
        // Keys that are not Guids name nothing in the Media Provider, so there is nothing to
        // delete.
        if (!Guid.TryParse(objectKey, out var id)) return;

        try
        {
            var result = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
            {
                Action = Actions.Get().Provider().Media().DeleteMedia,
                Data = new DeleteMediaModel { Id = id }
            });

            if (!result.Success)
                _logger.LogWarning("[VideoStudio] Deleting object {Key} failed: {Message}", objectKey, result.Message);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[VideoStudio] Deleting object {Key} failed: {Message}", objectKey, exception.Message);
        }
    }

    // Replaces the name, the logo type or the logo tone of an asset when the properties panel is
    // saved. A file cannot change, so the response carries a freshly minted link for the file
    // the asset still has.
    public Task<APIResult> UpdateBrandAsset(object obj) => Run(nameof(UpdateBrandAsset), async () =>
    {
        await RequireManager();

        var input = VideoStudioJson.Read<UpdateBrandAssetModel>(obj) ?? new UpdateBrandAssetModel();
        var asset = await RequireBrandAsset(input.AssetId);
        var data = new Dictionary<string, object?>();

        // Null leaves the name unchanged. Path.GetFileName drops any directory part, so
        // "docs/logo.png" becomes "logo.png".
        if (input.FileName is not null)
        {
            var fileName = Path.GetFileName(input.FileName.Trim());
            if (fileName.Length == 0 || fileName.Length > MaxSpokenLength)
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"FileName must be 1 to {MaxSpokenLength} characters");

            data["FileName"] = fileName;
        }

        // Sending either logo field makes the request a logo change, which only an image may take.
        if (input.LogoType is not null || input.LogoTone is not null)
        {
            if (Text(asset, "Kind") != "IMAGE")
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Only an image can be a logo");

            if (input.LogoType is not null)
            {
                // A null result clears the logo type. Anything else must be one of LogoTypes.All
                // after upper-casing.
                var type = Blank(input.LogoType)?.ToUpperInvariant();
                if (type is not null && !LogoTypes.All.Contains(type))
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"LogoType must be one of {string.Join(", ", LogoTypes.All)}");

                // The kit's primary logo cannot stop being one: the kit would point at an
                // image that is no longer a logo.
                var kitId = GuidOf(asset, "BrandKit");
                if (type is null && kitId.HasValue && await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", kitId.Value) is { } kit
                    && GuidOf(kit, "LogoAsset") == RowId(asset))
                {
                    throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_IN_USE, "the kit's primary logo");
                }

                data["LogoType"] = type;
            }

            if (input.LogoTone is not null)
            {
                var tone = Blank(input.LogoTone)?.ToUpperInvariant();
                if (tone is not null && !LogoTones.All.Contains(tone))
                    throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"LogoTone must be one of {string.Join(", ", LogoTones.All)}");

                data["LogoTone"] = tone;
            }
        }

        // Nothing is written when no field was sent.
        if (data.Count > 0)
            await Update("HWS_APP_VIDEO_STUDIO_ASSETS", RowId(asset), data);

        // The row is read again so the response shows what was stored.
        var view = AssetView((await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", RowId(asset)))!);

        view["Url"] = await TryMintUrl(Text(asset, "ObjectKey"));

        return SuccessCodes.Get().VideoStudioApp().BRAND_ASSET_UPDATED.GetAPIResult(view);
    });

    // An asset that is still in use is refused until the reference is removed.
    // The file is deleted from storage only when no other asset refers to it.
    public Task<APIResult> DeleteBrandAsset(object obj) => Run(nameof(DeleteBrandAsset), async () =>
    {
        await RequireManager();

        var input = VideoStudioJson.Read<AssetIdModel>(obj) ?? new AssetIdModel();
        var asset = await RequireBrandAsset(input.AssetId);
        var id = RowId(asset);

        // The use check comes before anything is removed, so a refused request changes nothing.
        if (await BrandAssetUse(asset) is { } reason)
            throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_IN_USE, reason);

        // The row goes before the lookup below, so the query counts only other assets that share
        // this file. In the other order the asset would always find itself, and its file would
        // never be deleted.
        await DeleteRows("HWS_APP_VIDEO_STUDIO_ASSETS", [id]);

        string? key = null;
        // The assignment inside the condition keeps the key for the delete call below.
        if (OwnsFile(asset) && (key = Text(asset, "ObjectKey")) is not null
            && (await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("ObjectKey", key)])).Count == 0)
        {
            await DeleteStoredObject(key);
        }

        return SuccessCodes.Get().VideoStudioApp().BRAND_ASSET_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
    });

    /// <summary>Throws when the id is not an asset of a brand kit.</summary>
    private async Task<Dictionary<string, object?>> RequireBrandAsset(string? value)
    {
        var id = ParseId(value, "AssetId");
        var asset = await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", id) ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "AssetId");

        if (GuidOf(asset, "BrandKit") is null)
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "AssetId is not a brand kit's asset");

        return asset;
    }

    /// <summary>
    /// Why an asset cannot be removed, or null when nothing uses it.
    /// </summary>
    private async Task<string?> BrandAssetUse(Dictionary<string, object?> asset)
    {
        var id = RowId(asset);
        var text = id.ToString();

        // RequireBrandAsset has already refused assets without a kit, so the value is set.
        var kitId = GuidOf(asset, "BrandKit")!.Value;
        if (await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", kitId) is { } kit)
        {
            if (GuidOf(kit, "LogoAsset") == id) return "the kit's primary logo";

            // Font roles refer to assets as "asset:" followed by the id. Motion elements, projects
            // and clips are searched for the bare id.
            var reference = "asset:" + text;
            if (Uses(VideoStudioJson.Get(kit, "Fonts"), reference)
                || Uses(VideoStudioJson.Get(kit, "Typography"), reference))
            {
                return "a font role on the kit";
            }
        }

        // The kit's motion elements whose props mention the asset.
        var elements = (await Query("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", [Eq("BrandKit", kitId)]))
            .Where(element => Uses(VideoStudioJson.Get(element, "Props"), text))
            .ToList();
        if (elements.Count > 0) return "the motion element " + Text(elements[0], "Name");

        var projects = new List<string>();
        // Projects with DeletedOn set no longer hold the asset.
        foreach (var project in (await Query("HWS_APP_VIDEO_STUDIO_PROJECTS", [Eq("BrandKit", kitId)])).Where(row => Date(row, "DeletedOn") is null))
        {
            var used = Uses(VideoStudioJson.Get(project, "Background"), text) || Uses(VideoStudioJson.Get(project, "Music"), text);

            if (!used)
            {
                // Clips are read only when the project's background and music do not already use
                // the asset.
                var clips = await Query("HWS_APP_VIDEO_STUDIO_CLIPS", [Eq("Project", RowId(project))]);
                used = clips.Any(clip => Uses(VideoStudioJson.Get(clip, "Props"), text));
            }

            if (used) projects.Add(Text(project, "Name") ?? RowId(project).ToString());
        }

        // At most five project names are listed in the reason.
        return projects.Count == 0 ? null : "used in " + string.Join(", ", projects.Take(5));
    }

    /// <summary>
    /// A case-insensitive substring test on the serialized value, so a Guid written in upper case
    /// anywhere in the JSON still counts as a use.
    /// </summary>
    private static bool Uses(object? value, string text)
        => value is not null && VideoStudioJson.Serialize(value).Contains(text, StringComparison.OrdinalIgnoreCase);

    // The active kits by name, each with a link to its logo.
    public Task<APIResult> ListBrandKits(object obj) => Run(nameof(ListBrandKits), async () =>
    {
        // Any user can list the kits; whether the user can manage them is reported as part
        // of this result.
        await RequireUser();

        var kits = new List<Dictionary<string, object?>>();
        foreach (var row in (await Query("HWS_APP_VIDEO_STUDIO_BRAND_KITS"))
            .Where(row => VideoStudioJson.ToBool(VideoStudioJson.Get(row, "IsActive"), true))
            .OrderBy(row => Text(row, "Name"), StringComparer.OrdinalIgnoreCase))
        {
            var view = BrandKitView(row);

            view["LogoUrl"] = await AssetUrl(GuidOf(row, "LogoAsset"));
            kits.Add(view);
        }

        return SuccessCodes.Get().VideoStudioApp().BRAND_KITS_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["BrandKits"] = kits,
            ["CanManage"] = await IsProjectManager(),
        });
    });

    // A kit with its assets and a link for each file.
    public Task<APIResult> GetBrandKit(object obj) => Run(nameof(GetBrandKit), async () =>
    {
        await RequireUser();

        var input = VideoStudioJson.Read<BrandKitIdModel>(obj) ?? new BrandKitIdModel();
        var row = await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", ParseId(input.BrandKitId, nameof(BrandKitIdModel.BrandKitId)))
            ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(BrandKitIdModel.BrandKitId));

        var view = BrandKitView(row);
        view["LogoUrl"] = await AssetUrl(GuidOf(row, "LogoAsset"));

        var assets = new List<Dictionary<string, object?>>();
        foreach (var asset in await Query("HWS_APP_VIDEO_STUDIO_ASSETS", [Eq("BrandKit", RowId(row))]))
        {
            var item = AssetView(asset);
            // A link that fails to mint leaves Url null, and the asset is still listed.
            item["Url"] = await TryMintUrl(Text(asset, "ObjectKey"));

            assets.Add(item);
        }

        view["Assets"] = assets;

        return SuccessCodes.Get().VideoStudioApp().BRAND_KIT_LOADED.GetAPIResult(view);
    });
}
