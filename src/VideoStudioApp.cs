/*
 * Links Media Library items to a video project or a brand kit as asset rows, lists a project's
 * assets, and works out each file's kind, format and measurements. AddAsset checks access, fetches
 * the library record with ReadLibraryRecord, then tries TryReadLibraryBytes. If bytes arrive,
 * Sniff reads the kind and measurements from them; if not, InfoFromName guesses from the name and
 * content type. The row only points at the library item, while InsertAsset stores new bytes under
 * a fresh object key. ProjectAsset and ListAssets share one scope rule: a project sees its own
 * rows plus those of its brand kit.
 */
using Dorravel.Workspace.Abstractions.Core;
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
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dorravel.Workspace.App.VideoStudio
{
    // =========================================================================
    // VideoStudioApp.Assets — the project's assets. An asset row in
    // HWS_APP_VIDEO_STUDIO_ASSETS records kind, format, width/height/duration
    // and source. A Media Library item is linked by reference: the object stays
    // shared with the library and only the row is ours.
    // =========================================================================
    public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
    {
        /// <summary>
        /// Action names for the component action runner; ReadLibraryRecord runs the get-by-id
        /// action.
        /// </summary>
        private const string MediaGetFolders = "HWS_PROVIDER_MEDIA_GET_FOLDERS";
        private const string MediaCreateFolder = "HWS_PROVIDER_MEDIA_CREATE_FOLDER";
        private const string MediaGetById = "HWS_PROVIDER_MEDIA_GET_MEDIA_BY_ID";
        private const int MaxPaletteColors = 24;
        private const int MaxTypeRoles = 12;
        private const int MaxNameLength = 40;
        /// <summary>
        /// Static, so one value is shared by every instance in the process, as are the other static
        /// fields below.
        /// </summary>
        private static int _jobRegistrationStarted;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IComponentContext _componentContext;
        private readonly ILogger<VideoStudioApp> _logger;
        private const int MaxTermLength = 100;
        /// <summary>
        /// Also caps stored file names: longer names are cut to their first 200 characters before
        /// the row is written.
        /// </summary>
        private const int MaxSpokenLength = 200;
        private const int MaxSampleLength = 300;
        private const int MaxTermEntries = 20;
        private const int MaxImportTerms = 1000;
        private const int MaxMotionPropsBytes = 65536;
        private const double MaxMotionSeconds = 120d;
        private static Task<bool> _schemaEnsured;
        private static DateTime _schemaTriedAt;
        private static int _schemaUpgradeStarted;
        private const string AssetVoice = "asset";
        private static DateTime _lastClaimSweep;
        private static DateTime _lastIdleClaimLog;

        // =========================================================================
        // AddAsset — link a Media Library item (MediaId) to a project or a
        // brand kit as an image, audio file or font.
        // =========================================================================
        public Task<APIResult> AddAsset(object obj) => Run(nameof(AddAsset), async () =>
        {
            var input = VideoStudioJson.Read<AddAssetModel>(obj) ?? new AddAssetModel();
            Guid? projectId, brandKitId;
            Guid userId;
            // A brand-kit link needs manager rights and is attributed to the caller. A project
            // link is attributed to the project's owner, and that owner's id is also used for the
            // library visibility check.
            if (!string.IsNullOrWhiteSpace(input.BrandKitId))
            {
                await RequireManager();
                userId = await RequireUser();
                brandKitId = await RequireBrandKitId(input.BrandKitId);
                projectId = null;
            }
            else
            {
                var project = await RequireProject(input.ProjectId, false);
                userId = project.UserId;
                projectId = project.Id;
                brandKitId = null;
            }
            // Runs before any media call, so a missing storage provider fails the request before
            // the library is contacted.
            RequireStorage();

            if (string.IsNullOrWhiteSpace(input.MediaId))
                throw Fail(ErrorCodes.Get().VideoStudioApp().REQUIRED_FIELD_MISSING, "MediaId");

            // The library's file IS the asset — no bytes are copied, no new
            // object is stored. The asset row points at the library item
            // (SourceMedia, ObjectKey) and the object stays shared with the library.
            var (mediaId, media) = await ReadLibraryRecord(input.MediaId, userId);
            // Takes the first of Name, FileName and Title that exists and is not empty; MediaProp
            // returns null for a missing, null or empty value, so the ?? chain moves on.
            var libraryName = MediaProp(media, "Name") ?? MediaProp(media, "FileName") ?? MediaProp(media, "Title") ?? "";
            var fromLibrary = await TryReadLibraryBytes(mediaId);
            // Without bytes, the info comes from the extension and content type only, so Width,
            // Height and DurationSeconds stay null and Sha256 is null.
            var libraryInfo = fromLibrary != null
                ? Sniff(fromLibrary)
                : InfoFromName(libraryName, MediaProp(media, "MimeType") ?? MediaProp(media, "ContentType") ?? MediaProp(media, "Type"));
            if (libraryInfo == null) throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_FORMAT_NOT_SUPPORTED);
            // When the bytes cannot be read, the library's reported size is used, and MediaSize
            // gives 0 when no size field parses, which passes every limit.
            var librarySize = fromLibrary != null ? fromLibrary.Length : MediaSize(media);
            if (libraryInfo.Kind == "FONT" && !brandKitId.HasValue)
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "Fonts belong to a brand kit: give BrandKitId");
            var libraryMax = libraryInfo.Kind == "AUDIO" ? AssetRules.AudioMaxBytes : libraryInfo.Kind == "FONT" ? AssetRules.FontMaxBytes : AssetRules.ImageMaxBytes;
            if (librarySize > libraryMax)
                throw Fail(ErrorCodes.Get().VideoStudioApp().ASSET_TOO_LARGE, $"{libraryMax / (1024 * 1024)} MB");
            // Path.GetFileName drops any directory part, so "uploads/logo.png" becomes "logo.png".
            var libraryFile = string.IsNullOrWhiteSpace(input.FileName) ? Path.GetFileName(libraryName) : Path.GetFileName(input.FileName.Trim());
            // With no usable name, the media id in N format plus the lower-cased format is used,
            // for example "3f2a…c1.png".
            if (string.IsNullOrWhiteSpace(libraryFile)) libraryFile = $"{mediaId:N}.{libraryInfo.Format.ToLowerInvariant()}";
            var libraryAssetId = await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", new Dictionary<string, object>
            {
                ["Project"] = projectId,
                ["BrandKit"] = brandKitId,
                ["Kind"] = libraryInfo.Kind,
                ["Source"] = "MEDIA",
                ["ObjectKey"] = mediaId.ToString(),
                ["FileName"] = libraryFile.Length > MaxSpokenLength ? libraryFile.Substring(0, MaxSpokenLength) : libraryFile,
                ["Format"] = libraryInfo.Format,
                ["MimeType"] = libraryInfo.MimeType,
                ["Width"] = libraryInfo.Width,
                ["Height"] = libraryInfo.Height,
                ["DurationSeconds"] = libraryInfo.DurationSeconds.HasValue ? Sec(libraryInfo.DurationSeconds.Value) : null,
                ["SizeBytes"] = librarySize,
                ["Sha256"] = fromLibrary == null ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fromLibrary)).ToLowerInvariant(),
                ["SourceHost"] = "media-library",
                ["SourceMedia"] = mediaId,
                ["FontFamily"] = libraryInfo.FontFamily ?? (libraryInfo.Kind == "FONT" ? Path.GetFileNameWithoutExtension(libraryFile) : null),
                ["FontStyle"] = libraryInfo.FontStyle,
            }, userId);
            // Reads the stored row back so the response shows what the database holds, then adds a
            // fresh URL for the asset.
            var libraryView = AssetView(await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", libraryAssetId));
            libraryView["Url"] = await AssetUrl(libraryAssetId);
            return SuccessCodes.Get().VideoStudioApp().ASSET_ADDED.GetAPIResult(libraryView);
        });

        // =========================================================================
        // ListAssets — the assets of a project: its own assets plus the brand
        // kit's
        // =========================================================================
        public Task<APIResult> ListAssets(object obj) => Run(nameof(ListAssets), async () =>
        {
            var input = VideoStudioJson.Read<ListAssetsModel>(obj) ?? new ListAssetsModel();
            var project = await RequireProject(input.ProjectId, false);
            // The kind filter is upper-cased, so "image" matches rows stored as IMAGE.
            var kind = Blank(input.Kind)?.ToUpperInvariant();
            var rows = await Query("HWS_APP_VIDEO_STUDIO_ASSETS", new List<DatabaseQuerySearchItem> { InProject(project) });
            // Brand-kit rows are added only when the project row has a BrandKit id, so a project
            // without a kit lists only its own assets.
            if (GuidOf(project.Row, "BrandKit") is Guid kit)
                rows.AddRange(await Query("HWS_APP_VIDEO_STUDIO_ASSETS", new List<DatabaseQuerySearchItem> { Eq("BrandKit", kit) }));
            var assets = new List<Dictionary<string, object>>();
            // Fonts are left out unless asked for by kind; voice assets unless
            // IncludeVoice is set.
            foreach (var a in rows
                .Where(row => kind == null ? Text(row, "Kind") != "FONT" : Text(row, "Kind") == kind)
                .Where(row => input.IncludeVoice == true || Text(row, "Source") != "VOICE")
                .OrderByDescending(row => Date(row, "CreatedOn")))
            {
                var view = AssetView(a);
                // One URL request per listed asset.
                view["Url"] = await TryMintUrl(Text(a, "ObjectKey"));
                assets.Add(view);
            }
            return SuccessCodes.Get().VideoStudioApp().ASSETS_LOADED.GetAPIResult(assets);
        });

        /// <summary>
        /// Shapes a stored row for responses. Width, Height and DurationSeconds stay null when the
        /// column is null, so "unknown" is not shown as 0; SizeBytes instead falls back to 0.
        /// </summary>
        private static Dictionary<string, object> AssetView(Dictionary<string, object> row) => new()
        {
            ["Id"] = RowId(row),
            ["ProjectId"] = GuidOf(row, "Project"),
            ["BrandKitId"] = GuidOf(row, "BrandKit"),
            ["Kind"] = Text(row, "Kind"),
            ["Source"] = Text(row, "Source"),
            ["SourceMediaId"] = GuidOf(row, "SourceMedia"),
            ["FileName"] = Text(row, "FileName"),
            ["Format"] = Text(row, "Format"),
            ["Width"] = VideoStudioJson.Get(row, "Width") == null ? null : Int(row, "Width", 0),
            ["Height"] = VideoStudioJson.Get(row, "Height") == null ? null : Int(row, "Height", 0),
            ["DurationSeconds"] = VideoStudioJson.Get(row, "DurationSeconds") == null ? null : Num(row, "DurationSeconds", 0),
            ["SizeBytes"] = VideoStudioJson.ToLong(VideoStudioJson.Get(row, "SizeBytes"), 0L),
            ["FontFamily"] = Text(row, "FontFamily"),
            ["FontStyle"] = Text(row, "FontStyle"),
            ["LogoType"] = Text(row, "LogoType"),
            ["LogoTone"] = Text(row, "LogoTone"),
            ["CreatedOn"] = Date(row, "CreatedOn"),
        };

        // Stores the bytes as a new object and writes the asset row.
        // userId is an explicit parameter (not RequireUser).
        private async Task<Guid> InsertAsset(Guid? projectId, Guid? brandKitId, AssetInfo info, byte[] bytes, string source, string fileName, string sourceHost, Guid userId, Guid? sourceMedia = null)
        {
            // Voice recordings go to a Voice folder and everything else to Media.
            var folder = source == "VOICE" ? "Voice" : "Media";
            var objectKey = await StoreObject(bytes, info.MimeType, projectId, brandKitId, folder);
            // With no file name, the label becomes the object key plus the lower-cased format, for
            // example "<key>.wav".
            var fileLabel = string.IsNullOrWhiteSpace(fileName) ? objectKey + "." + info.Format.ToLowerInvariant() : fileName;
            return await Insert("HWS_APP_VIDEO_STUDIO_ASSETS", new Dictionary<string, object>
            {
                ["Project"] = projectId,
                ["BrandKit"] = brandKitId,
                ["Kind"] = info.Kind,
                ["Source"] = source,
                ["ObjectKey"] = objectKey,
                ["FileName"] = fileLabel.Length > MaxSpokenLength ? fileLabel.Substring(0, MaxSpokenLength) : fileLabel,
                ["Format"] = info.Format,
                ["MimeType"] = info.MimeType,
                ["Width"] = info.Width,
                ["Height"] = info.Height,
                ["DurationSeconds"] = info.DurationSeconds.HasValue ? Sec(info.DurationSeconds.Value) : null,
                ["SizeBytes"] = bytes.Length,
                ["Sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
                ["SourceHost"] = sourceHost,
                ["SourceMedia"] = sourceMedia,
                ["FontFamily"] = info.FontFamily,
                ["FontStyle"] = info.FontStyle,
            }, userId);
        }

        // An asset id belongs to the project when it is the project's own asset
        // or one of its brand kit's assets.
        private async Task<Dictionary<string, object>> ProjectAsset(ProjectScope project, Guid assetId)
        {
            var row = await FindRow("HWS_APP_VIDEO_STUDIO_ASSETS", assetId);
            // A missing row and a row belonging to another scope both return null, so a caller
            // cannot tell the two apart.
            if (row == null) return null;
            var mine = GuidOf(row, "Project") == project.Id;
            // Both kit ids must be present and equal; two nulls do not count as shared.
            var shared = GuidOf(row, "BrandKit") is Guid kit && GuidOf(project.Row, "BrandKit") is Guid owner && kit == owner;
            return mine || shared ? row : null;
        }

        private void RequireStorage()
        {
            // Throws before any storage work when no Storage provider is registered.
            if (!_componentContext.IsProviderAvailable(DorravelWorkspaceProviderType.Storage))
                throw Fail(ErrorCodes.Get().VideoStudioApp().STORAGE_NOT_AVAILABLE);
        }

        // Media Library item by id: Response.Data is a one-row list, found by id
        // alone, so visibility is checked here.
        private async Task<(Guid Id, Dictionary<string, JsonElement> Media)> ReadLibraryRecord(string mediaId, Guid userId)
        {
            // A MediaId that is not a GUID fails as invalid data before the library is called.
            if (!Guid.TryParse(mediaId, out var id)) throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "MediaId");
            var response = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest { Action = MediaGetById, Data = new GetMediaByIdModel { Id = id } });
            if (!response.Success || response.Data == null) throw StorageError(response.ErrorCode + " " + response.AdditionalErrorInformation);
            string raw;
            // The action's Data may be a JsonElement or any other object; both are turned into
            // JSON text and read back as a list of property maps, so the lookups below work the
            // same way either way.
            if (response.Data is JsonElement element) raw = element.GetRawText();
            else raw = JsonSerializer.Serialize(response.Data);
            var rows = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(raw);
            // Only the first row is used; an empty or null list is treated as not found.
            var media = rows?.FirstOrDefault();
            if (media == null) throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, mediaId);
            // A private library item is visible only to its creator (or root).
            bool priv = media.TryGetValue("Visibility", out var vis) && string.Equals(vis.ToString(), "Private", StringComparison.OrdinalIgnoreCase);
            bool own = media.TryGetValue("CreatedBy", out var by) && Guid.TryParse(by.ToString(), out var byId) && byId == userId;
            // A hidden item fails with the same NOT_FOUND as a missing one.
            if (priv && !own && !IsCurrentUserRoot()) throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, mediaId);
            return (id, media);
        }

        // The library item's bytes, for sniffing: inline bytes first, otherwise
        // the item's file URL.
        private async Task<byte[]> TryReadLibraryBytes(Guid id)
        {
            try
            {
                // Any exception in the download or the URL fetch is caught below and turned into
                // null, so AddAsset falls back to name-based detection instead of failing.
                var response = await _componentContext.Actions.RunAction(new DorravelWorkspaceComponentActionRequest
                {
                    Action = Actions.Get().Provider().Media().Download,
                    Data = new DownloadMediaModel { Id = id },
                });
                if (!response.Success || response.Data is not FileContentResult content) return null;
                // Non-empty inline bytes win; empty inline bytes fall through to the URL.
                if (content.BytesResult is { Length: > 0 } inline) return inline;
                if (string.IsNullOrWhiteSpace(content.UrlResult)) return null;
                var file = await _componentContext.Http.GetAsync(content.UrlResult);
                // A failed status or an empty body both count as unreadable.
                return file.IsSuccessStatusCode && file.ContentBytes.Length > 0 ? file.ContentBytes : null;
            }
            catch (Exception error)
            {
                _logger.LogInformation("[VideoStudio] Media {Id} not read, linked by name and type: {Message}", id, Scrub(error.Message));
                return null;
            }
        }

        private static string MediaProp(Dictionary<string, JsonElement> media, string name)
            => media.TryGetValue(name, out var element) && element.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && element.ToString() is { Length: > 0 } text ? text : null;

        private static long MediaSize(Dictionary<string, JsonElement> media)
        {
            foreach (var name in new[] { "Size", "SizeBytes", "FileSize" })
                if (long.TryParse(MediaProp(media, name), out var value)) return value;
            return 0;
        }

        // Extension/content type → metadata, for library items whose bytes
        // can't be read back.
        private static AssetInfo InfoFromName(string name, string mimeType)
        {
            // Each format matches on either the content type or the extension, tested in a fixed
            // order, so a conflict is settled by that order: "clip.mp3" with content type
            // image/png is taken as PNG because PNG is tested earlier. Unknown pairs return null.
            var mime = (mimeType ?? "").Trim().ToLowerInvariant();
            var extension = Path.GetExtension(name ?? "").TrimStart('.').ToLowerInvariant();
            if (mime == "image/jpeg" || extension is "jpg" or "jpeg") return new AssetInfo { Kind = "IMAGE", Format = "JPEG", MimeType = "image/jpeg" };
            if (mime == "image/png" || extension == "png") return new AssetInfo { Kind = "IMAGE", Format = "PNG", MimeType = "image/png" };
            if (mime == "image/webp" || extension == "webp") return new AssetInfo { Kind = "IMAGE", Format = "WEBP", MimeType = "image/webp" };
            if (mime is "audio/wav" or "audio/x-wav" or "audio/wave" || extension == "wav") return new AssetInfo { Kind = "AUDIO", Format = "WAV", MimeType = "audio/wav" };
            if (mime is "audio/mpeg" or "audio/mp3" || extension == "mp3") return new AssetInfo { Kind = "AUDIO", Format = "MP3", MimeType = "audio/mpeg" };
            if (mime == "font/ttf" || extension == "ttf") return new AssetInfo { Kind = "FONT", Format = "TTF", MimeType = "font/ttf" };
            if (mime == "font/otf" || extension == "otf") return new AssetInfo { Kind = "FONT", Format = "OTF", MimeType = "font/otf" };
            return null;
        }

        // A library-linked asset's bytes live in the media library, not in our
        // folders.
        private static bool OwnsFile(Dictionary<string, object> asset) => Text(asset, "SourceHost") != "media-library";

        private static byte[] DecodeBase64(string value, string field)
        {
            var text = value.Trim();
            var comma = text.IndexOf(',');
            // Strips a data URL header, so "data:image/png;base64,iVBOR…" decodes only the part
            // after the first comma; text without the "data:" prefix is decoded whole.
            if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) text = text.Substring(comma + 1);
            try { return Convert.FromBase64String(text); }
            catch (FormatException) { throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, field); }
        }

        // =========================================================================
        // Format detection — magic bytes decide the kind; dimensions and length are
        // read from the container.
        // =========================================================================
        private static AssetInfo Sniff(byte[] bytes)
        {
            // JPEG start-of-image marker FF D8 FF; its size comes from JpegSize.
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                var (w, h) = JpegSize(bytes);
                return new AssetInfo { Kind = "IMAGE", Format = "JPEG", MimeType = "image/jpeg", Width = w, Height = h };
            }
            // Only the first four bytes of the PNG signature are checked. The length check of 24
            // covers the IHDR width and height, read below.
            if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                // Big-endian 32-bit values at bytes 16–19 (width) and 20–23 (height), the fields
                // of the IHDR chunk that a standard PNG places first.
                var width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                var height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
                return new AssetInfo { Kind = "IMAGE", Format = "PNG", MimeType = "image/png", Width = width, Height = height };
            }
            // RIFF containers are told apart by the form type at bytes 8–11: WEBP is an image and
            // WAVE is audio.
            if (bytes.Length >= 12 && Ascii(bytes, 0, 4) == "RIFF" && Ascii(bytes, 8, 4) == "WEBP")
                return new AssetInfo { Kind = "IMAGE", Format = "WEBP", MimeType = "image/webp" };
            if (bytes.Length >= 12 && Ascii(bytes, 0, 4) == "RIFF" && Ascii(bytes, 8, 4) == "WAVE")
                return new AssetInfo { Kind = "AUDIO", Format = "WAV", MimeType = "audio/wav", DurationSeconds = WavDuration(bytes) };
            // TrueType begins with the version 0x00010000 or the tag "true"; "OTTO" marks an
            // OpenType file with CFF outlines, labelled OTF.
            var trueType = bytes.Length >= 12 && ((bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0) || Ascii(bytes, 0, 4) == "true");
            if (trueType || (bytes.Length >= 12 && Ascii(bytes, 0, 4) == "OTTO"))
            {
                var (family, style) = FontNames(bytes);
                return new AssetInfo { Kind = "FONT", Format = trueType ? "TTF" : "OTF", MimeType = trueType ? "font/ttf" : "font/otf", FontFamily = family, FontStyle = style };
            }
            // MP3 is checked last and accepts either an ID3 tag or an MPEG frame sync, which is FF
            // followed by a byte whose top three bits are set. Anything unmatched returns null,
            // which AddAsset reports as an unsupported format.
            if (bytes.Length >= 3 && Ascii(bytes, 0, 3) == "ID3" || (bytes.Length >= 2 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0))
                return new AssetInfo { Kind = "AUDIO", Format = "MP3", MimeType = "audio/mpeg" };
            return null;
        }

        private static string Ascii(byte[] bytes, int offset, int length) => Encoding.ASCII.GetString(bytes, offset, length);

        // Family and style names from the 'name' table (Windows platform 3 with
        // language 1033 first, then other Windows records, then Macintosh
        // platform 1). Out-of-range offsets degrade to (null, null).
        private static (string Family, string Style) FontNames(byte[] b)
        {
            // Every read goes through U16, which throws IndexOutOfRangeException past the buffer;
            // the catch at the end turns a truncated or malformed font into (null, null).
            int U16(int o) { if (o < 0 || o + 2 > b.Length) throw new IndexOutOfRangeException(); return (b[o] << 8) | b[o + 1]; }
            long U32(int o) => ((long)U16(o) << 16) | (uint)U16(o + 2);
            try
            {
                // The table count sits at offset 4 of the font header. Table records start at 12
                // and are 16 bytes each, and the table's file offset is at +8 in its record.
                var tables = U16(4);
                var recordOffset = -1;
                for (var i = 0; i < tables; i++)
                {
                    var r = 12 + 16 * i;
                    if (r + 16 <= b.Length && Ascii(b, r, 4) == "name") { recordOffset = (int)U32(r + 8); break; }
                }
                if (recordOffset < 0) return (null, null);
                // The name table header holds format at +0, record count at +2 and the string
                // storage offset at +4; name records follow at +6 and are 12 bytes each.
                var storage = recordOffset + U16(recordOffset + 4);
                var names = new Dictionary<int, (int Priority, string Value)>();
                var records = U16(recordOffset + 2);
                for (var i = 0; i < records; i++)
                {
                    var r = recordOffset + 6 + 12 * i;
                    // In the standard record layout the field at +4 is the language id, so the
                    // value 1033 below is matched against that field.
                    var platform = U16(r); var encoding = U16(r + 4); var id = U16(r + 6); var length = U16(r + 8); var offset = U16(r + 10);
                    // Lower numbers win: 0 for platform 3 with 1033, 1 for other platform 3
                    // records, 2 for platform 1 with 0 at +4; other records are skipped.
                    var priority = platform == 3 && encoding == 1033 ? 0 : platform == 3 ? 1 : platform == 1 && encoding == 0 ? 2 : -1;
                    // Only name ids 1 (family), 2 (subfamily), 16 (typographic family) and 17
                    // (typographic subfamily) are kept, and strings that run past the buffer are
                    // skipped.
                    if (priority < 0 || (id != 1 && id != 2 && id != 16 && id != 17) || storage + offset + length > b.Length) continue;
                    // A later record replaces a kept one only when its priority number is strictly
                    // lower, so among equal records the first is kept.
                    if (names.TryGetValue(id, out var existing) && priority >= existing.Priority) continue;
                    // Windows strings are UTF-16 big-endian and Macintosh strings are read as
                    // Latin-1.
                    var value = platform == 3 ? Encoding.BigEndianUnicode.GetString(b, storage + offset, length) : Encoding.Latin1.GetString(b, storage + offset, length);
                    names[id] = (priority, value.Trim());
                }
                string Prefer(int primary, int fallback) => names.TryGetValue(primary, out var p) && !string.IsNullOrWhiteSpace(p.Value) ? p.Value : names.TryGetValue(fallback, out var f) && !string.IsNullOrWhiteSpace(f.Value) ? f.Value : null;
                static string Nullable(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
                // The typographic names 16 and 17 are preferred over 1 and 2; for example, family
                // 1 "Brand Bold" with 16 "Brand" gives the family "Brand".
                return (Nullable(Prefer(16, 1)), Nullable(Prefer(17, 2)));
            }
            catch (IndexOutOfRangeException) { return (null, null); }
        }

        // RIFF chunk sizes can be zero in streamed files — the loop stops at
        // the 'data' chunk or the physical end, whichever comes first.
        private static double? WavDuration(byte[] b)
        {
            var rate = 0;
            long dataSize = -1;
            // Chunks start after the 12-byte RIFF header; each chunk has a 4-byte id and a
            // little-endian 4-byte size.
            var offset = 12;
            while (offset + 8 <= b.Length)
            {
                var id = Ascii(b, offset, 4);
                long size = (uint)(b[offset + 4] | (b[offset + 5] << 8) | (b[offset + 6] << 16) | (b[offset + 7] << 24));
                // The fmt field at chunk offset 16 is the average bytes-per-second in the standard
                // WAVE layout, so the data size divided by it gives seconds.
                if (id == "fmt " && offset + 20 <= b.Length) rate = b[offset + 16] | (b[offset + 17] << 8) | (b[offset + 18] << 16) | (b[offset + 19] << 24);
                else if (id == "data") { dataSize = size == 0 || size == 0xFFFFFFFF || offset + 8 + size > b.Length ? b.Length - (offset + 8) : size; break; }
                // Odd-sized chunks carry a pad byte. The sum is kept as a long so that a huge size
                // stops the loop instead of overflowing the offset.
                var next = offset + 8L + size + (size % 2);
                if (next > b.Length) break;
                offset = (int)next;
            }
            // With a byte rate of 176400 and 441000 data bytes, the duration is 2.5 seconds. A
            // missing fmt or data chunk gives null, and so does a data chunk that comes before
            // fmt, because the loop stops at data.
            return rate <= 0 || dataSize < 0 ? null : Math.Round((double)dataSize / rate, 3);
        }
    }
}
