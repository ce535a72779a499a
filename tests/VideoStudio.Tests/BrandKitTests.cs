/*
 * Exercises the studio component's brand kit and asset actions end to end. Each test starts its
 * own Studio and acts as named users in one of two ways: through Ok, whose reply is read for its
 * data or Id, or through Call, whose reply's Code and Detail are checked. Kits and projects come
 * from Kit and Project, library files from Upload, and results are read back through the same
 * actions or through Rows on a named collection and column. The tests cover listing, saving and
 * validating kits, duplicating and deleting kits with their assets and motion elements, telling an
 * asset's kind from its bytes, and motion element rules.
 */
using System.Text.Json;

namespace VideoStudio.Tests;

public class BrandKitTests
{
    /// <summary>
    /// Uploads the bytes as "maya", links the new library item to the kit with AddAsset and returns
    /// the asset's id, not the media id; tests that need the library item itself call Upload
    /// directly.
    /// </summary>
    private static async Task<string> KitAsset(Studio studio, string kit, byte[] bytes, string fileName, string type) =>
        (await studio.Ok("maya", "AddAsset", new { BrandKitId = kit, MediaId = await studio.Upload("maya", bytes, fileName, type) })).Id;

    [Fact]
    public async Task ListBrandKits_and_GetBrandKit_show_active_kits_with_logo_and_assets()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit("Zeta");
        // An inactive kit, which the list below must leave out.
        await studio.Ok("maya", "SaveBrandKit", new { Name = "Retired", IsActive = false });
        var logo = await KitAsset(studio, kit, Bytes.Png(10, 10), "logo.png", "image/png");
        await studio.Ok("maya", "SaveBrandKit", new { Id = kit, LogoAssetId = logo });
        // Made after "Zeta" and starting in lower case, so the expected order alpha then Zeta
        // shows the list is sorted by name without regard to case; an ordinal sort would put
        // "Zeta" first.
        await studio.Kit("alpha");

        // Read as "mark", whom the list reports as unable to manage, so both reads show that
        // viewing kits needs no manage right.
        var list = await studio.Ok("mark", "ListBrandKits");
        var one = await studio.Ok("mark", "GetBrandKit", new { BrandKitId = kit });

        Assert.Equal(new[] { "alpha", "Zeta" }, list["BrandKits"].EnumerateArray().Select(k => k.GetProperty("Name").GetString()));
        Assert.False(list["CanManage"].GetBoolean());
        // Index 1 is "Zeta" after sorting, the kit that was given the logo, so its LogoUrl is an
        // address in the media library.
        Assert.StartsWith("http://127.0.0.1:5080/media/", list["BrandKits"][1].GetProperty("LogoUrl").GetString());
        // The asset chosen as the kit's logo reads back with LogoType LOGO, though no LogoType was
        // ever set through UpdateBrandAsset.
        Assert.Equal("LOGO", one["Assets"][0].GetProperty("LogoType").GetString());
        Assert.NotNull(one["Assets"][0].GetProperty("Url").GetString());
        // A fresh id names no kit, so the read is refused with NOT_FOUND rather than answered with
        // an empty kit.
        Assert.Equal("NOT_FOUND", (await studio.Call("mark", "GetBrandKit", new { BrandKitId = Guid.NewGuid() })).Code);
    }

    [Fact]
    public async Task SaveBrandKit_stores_the_theme_and_keeps_colours_palette_fonts_and_type_scale_in_step()
    {
        var studio = await Studio.Start();
        var glossary = (await studio.Ok("maya", "SaveGlossary", new { Name = "Words" })).Id;
        // The first save gives the palette one colour holding the bgTop role and one with no role,
        // a single heading typography entry, and foundations carrying an extra key, other, that
        // the read-back must not show.
        var kit = (await studio.Ok("maya", "SaveBrandKit", new
        {
            Name = "Acme", DefaultVoice = "en-GB-Oliver", GlossaryId = glossary,
            Palette = new[] { new { name = "Night", hex = "#112233", role = (string?)"bgTop" }, new { name = "Sun", hex = "#fbbf24", role = (string?)null } },
            Typography = new[] { new { key = "heading", label = "Heading", family = "Inter", weight = "Bold", size = 72.26 } },
            Foundations = new { radius = 4.26, spacing = new { gap = 12 }, other = 1 },
        })).Id;
        // The second save sends only Id, Colors and Fonts; everything else in the kit, voice and
        // glossary included, must come back unchanged.
        await studio.Ok("maya", "SaveBrandKit", new { Id = kit, Colors = new { bgTop = "#000000" }, Fonts = new { display = "InterDisplay-Black" } });

        var saved = await studio.Ok("maya", "GetBrandKit", new { BrandKitId = kit });

        // Colors.bgTop has overwritten the hex of the palette entry whose role is bgTop.
        Assert.Equal("#000000", saved["Palette"][0].GetProperty("hex").GetString());
        // The colour with no role keeps its value but comes back upper-cased: #fbbf24 reads as
        // #FBBF24.
        Assert.Equal("#FBBF24", saved["Palette"][1].GetProperty("hex").GetString());
        // The heading entry now takes its family and weight from the display font name, split at
        // the hyphen.
        Assert.Equal(("InterDisplay", "Black"), (saved["Typography"][0].GetProperty("family").GetString(), saved["Typography"][0].GetProperty("weight").GetString()));
        // Sizes are rounded to one decimal: 72.26 reads back as 72.3.
        Assert.Equal(72.3, saved["Typography"][0].GetProperty("size").GetDouble());
        // Foundations keep only known keys, and their numbers are rounded the same way: radius
        // 4.26 becomes 4.3, spacing.gap 12 stays, and other is dropped.
        Assert.Equal("{\"radius\":4.3,\"spacing\":{\"gap\":12}}", saved["Foundations"].GetRawText());
        Assert.Equal(("en-GB-Oliver", glossary), (saved["DefaultVoice"].GetString(), saved["GlossaryId"].GetString()));
    }

    /// <summary>
    /// Each case saves a new kit beside an existing "Acme". "ACME " clashes with it once trimmed
    /// and compared without case. A missing Name is a missing field. Three-digit hex is refused as
    /// a colour. Two palette entries may not share a role, and shadow is no role. The display font
    /// name given is refused, as are typography weight Thin, size 4 and a capitalised key. Spacing
    /// takes no margin. An unlisted voice and a glossary id that names no glossary each have their
    /// own code.
    /// </summary>
    [Theory]
    [InlineData("{\"Name\":\"ACME \"}", "BRAND_KIT_NAME_TAKEN")]
    [InlineData("{\"Description\":\"no name\"}", "REQUIRED_FIELD_MISSING")]
    [InlineData("{\"Name\":\"K\",\"Colors\":{\"primary\":\"#FFF\"}}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Palette\":[{\"name\":\"A\",\"hex\":\"#000000\",\"role\":\"text\"},{\"name\":\"B\",\"hex\":\"#FFFFFF\",\"role\":\"text\"}]}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Palette\":[{\"name\":\"A\",\"hex\":\"#000000\",\"role\":\"shadow\"}]}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Fonts\":{\"display\":\"Comic-Sans\"}}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Typography\":[{\"key\":\"body\",\"label\":\"Body\",\"family\":\"Inter\",\"weight\":\"Thin\",\"size\":20}]}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Typography\":[{\"key\":\"body\",\"label\":\"Body\",\"family\":\"Inter\",\"weight\":\"Bold\",\"size\":4}]}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Typography\":[{\"key\":\"Body\",\"label\":\"Body\",\"family\":\"Inter\",\"weight\":\"Bold\",\"size\":20}]}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"Foundations\":{\"spacing\":{\"margin\":4}}}", "DATA_NOT_VALID")]
    [InlineData("{\"Name\":\"K\",\"DefaultVoice\":\"xx-Nobody\"}", "VOICE_NOT_AVAILABLE")]
    [InlineData("{\"Name\":\"K\",\"GlossaryId\":\"5d0c6f0e-0000-4000-8000-000000000001\"}", "NOT_FOUND")]
    public async Task SaveBrandKit_refuses_what_breaks_the_theme_rules(string payload, string code)
    {
        var studio = await Studio.Start();
        await studio.Kit("Acme");
        // Deserialising to JsonElement keeps each case's keys and JSON shapes exactly as written.
        Assert.Equal(code, (await studio.Call("maya", "SaveBrandKit", JsonSerializer.Deserialize<JsonElement>(payload))).Code);
    }

    [Fact]
    public async Task SaveBrandKit_takes_only_an_image_of_its_own_as_logo_and_only_from_a_manager()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit("Acme");
        var other = await studio.Kit("Other");
        // A sound on this kit and an image on the other kit: the two logos this kit must refuse.
        var sound = await KitAsset(studio, kit, Bytes.Wav(1), "a.wav", "audio/wav");
        var foreign = await KitAsset(studio, other, Bytes.Png(2, 2), "b.png", "image/png");

        // A logo must be an image, so the WAV asset is refused.
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "SaveBrandKit", new { Id = kit, LogoAssetId = sound })).Code);
        // It must also belong to this kit: an image linked to the other kit is refused with the
        // same code.
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "SaveBrandKit", new { Id = kit, LogoAssetId = foreign })).Code);
        // Saving a kit needs the manage right, so "mark" is denied even when creating a new kit.
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("mark", "SaveBrandKit", new { Name = "Mine" })).Code);
    }

    [Fact]
    public async Task DuplicateBrandKit_copies_assets_and_motion_elements_remapping_font_and_asset_ids()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit("Acme");
        var font = await KitAsset(studio, kit, Bytes.Ttf("Brandface", "Bold"), "brand.ttf", "font/ttf");
        var logo = await KitAsset(studio, kit, Bytes.Png(8, 8), "logo.png", "image/png");
        // The display font points at the kit's font asset through the asset: prefix, a reference
        // the copy must remap.
        await studio.Ok("maya", "SaveBrandKit", new { Id = kit, LogoAssetId = logo, Fonts = new { display = "asset:" + font } });
        // The element refers to the logo asset by id inside its Props, a third reference the copy
        // must remap.
        await studio.Ok("maya", "SaveMotionElement", new { BrandKitId = kit, Name = "Badge", Type = "image", Duration = 2, Props = new { assetId = logo } });

        var copy = (await studio.Ok("maya", "DuplicateBrandKit", new { BrandKitId = kit })).Id;
        // Compared without case, this name matches "Acme (copy)", which the first copy took, so it
        // is refused as taken.
        var named = await studio.Call("maya", "DuplicateBrandKit", new { BrandKitId = kit, Name = "acme (COPY)" });

        var copied = await studio.Ok("maya", "GetBrandKit", new { BrandKitId = copy });
        // Keyed by Kind, since the copied kit holds exactly one IMAGE asset and one FONT asset.
        var assets = copied["Assets"].EnumerateArray().ToDictionary(a => a.GetProperty("Kind").GetString()!, a => a.GetProperty("Id").GetString());
        // With no Name given, the copy takes the source's name with " (copy)" added.
        Assert.Equal("Acme (copy)", copied["Name"].GetString());
        // The logo, the asset: font and the element's assetId all point at the copy's own new
        // assets, not at the source kit's.
        Assert.Equal(assets["IMAGE"], copied["LogoAssetId"].GetString());
        Assert.Equal("asset:" + assets["FONT"], copied["Fonts"].GetProperty("display").GetString());
        var element = (await studio.Ok("maya", "ListMotionElements", new { BrandKitId = copy }))["MotionElements"][0];
        Assert.Equal(assets["IMAGE"], element.GetProperty("Props").GetProperty("assetId").GetString());
        Assert.Equal("BRAND_KIT_NAME_TAKEN", named.Code);
        // With "Acme (copy)" already taken, the next unnamed duplicate counts up to "Acme (copy
        // 2)".
        Assert.Equal("Acme (copy 2)", (await studio.Ok("maya", "GetBrandKit", new { BrandKitId = (await studio.Ok("maya", "DuplicateBrandKit", new { BrandKitId = kit })).Id }))["Name"].GetString());
    }

    [Fact]
    public async Task DeleteBrandKit_is_refused_while_a_live_project_uses_it_then_takes_its_assets_and_elements()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit("Acme");
        await KitAsset(studio, kit, Bytes.Png(8, 8), "logo.png", "image/png");
        await studio.Ok("maya", "SaveMotionElement", new { BrandKitId = kit, Name = "Badge", Type = "logo", Duration = 2, Props = new { } });
        // A project on the kit, named "User" so that the refusal's Detail can be checked against
        // its name.
        var project = await studio.Project("User", new { BrandKitId = kit });

        var refused = await studio.Call("maya", "DeleteBrandKit", new { BrandKitId = kit });
        // Once the project is deleted, the same kit delete succeeds.
        await studio.Ok("maya", "DeleteProject", new { Id = project });
        await studio.Ok("maya", "DeleteBrandKit", new { BrandKitId = kit });

        Assert.Equal(("BRAND_KIT_IN_USE", "User"), (refused.Code, refused.Detail));
        // The kit's rows in ASSETS and MOTION_ELEMENTS, found by their BrandKit column, go with
        // it.
        Assert.Empty(await studio.Rows("ASSETS", "BrandKit", kit));
        Assert.Empty(await studio.Rows("MOTION_ELEMENTS", "BrandKit", kit));
    }

    /// <summary>
    /// Each case gives one format's bytes under a misleading content type and a file name with a
    /// folder. Kind and format must come from the bytes, and the stored name drops the folder.
    /// Width and height are set only for images, and duration only where it is read: 2.5 for the
    /// WAV, null for the MP3.
    /// </summary>
    [Theory]
    [InlineData("png", "IMAGE", "PNG", 640, 360, null)]
    [InlineData("jpg", "IMAGE", "JPEG", 300, 200, null)]
    [InlineData("wav", "AUDIO", "WAV", null, null, 2.5)]
    [InlineData("mp3", "AUDIO", "MP3", null, null, null)]
    public async Task AddAsset_links_a_library_item_to_a_project_telling_its_kind_from_the_bytes(string ext, string kind, string format, int? width, int? height, double? seconds)
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        var bytes = ext switch { "png" => Bytes.Png(640, 360), "jpg" => Bytes.Jpeg(300, 200), "wav" => Bytes.Wav(2.5), _ => Bytes.Mp3() };
        // The generic content type is chosen so that nothing but the bytes can tell the asset's
        // kind.
        var media = await studio.Upload("maya", bytes, "folder/clip." + ext, "application/octet-stream");

        var asset = await studio.Ok("maya", "AddAsset", new { ProjectId = project, MediaId = media });

        // The file name keeps only the part after the folder: "folder/clip.png" becomes
        // "clip.png", and SizeBytes equals the uploaded byte count.
        Assert.Equal((kind, format, "clip." + ext, bytes.Length), (asset["Kind"].GetString(), asset["Format"].GetString(), asset["FileName"].GetString(), asset["SizeBytes"].GetInt32()));
        Assert.Equal(width, asset["Width"].ValueKind == JsonValueKind.Null ? null : asset["Width"].GetInt32());
        Assert.Equal(height, asset["Height"].ValueKind == JsonValueKind.Null ? null : asset["Height"].GetInt32());
        Assert.Equal(seconds, asset["DurationSeconds"].ValueKind == JsonValueKind.Null ? null : asset["DurationSeconds"].GetDouble());
        // The asset keeps the id of the library item it was made from.
        Assert.Equal(media, asset["SourceMediaId"].GetString());
    }

    [Fact]
    public async Task AddAsset_reads_font_names_for_a_kit_and_refuses_fonts_on_projects_unknown_bytes_and_others_private_items()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit();
        var project = await studio.Project();
        // "mark" is granted the project, but the item he tries to add below was uploaded by
        // "rita".
        await studio.Grant(project, "mark");
        var font = await studio.Upload("maya", Bytes.Ttf("Brandface", "Bold Italic"), "brand.ttf", "font/ttf");

        // On a kit a font is accepted, with its family and style read from the font bytes.
        var onKit = await studio.Ok("maya", "AddAsset", new { BrandKitId = kit, MediaId = font });
        // The same font is refused on a project.
        var onProject = await studio.Call("maya", "AddAsset", new { ProjectId = project, MediaId = font });
        // Forty zero bytes match no supported format.
        var text = await studio.Call("maya", "AddAsset", new { ProjectId = project, MediaId = await studio.Upload("maya", new byte[40], "notes.txt", "text/plain") });
        // Another user's library item is answered NOT_FOUND even though it exists.
        var others = await studio.Call("mark", "AddAsset", new { ProjectId = project, MediaId = await studio.Upload("rita", Bytes.Png(1, 1), "r.png", "image/png") });

        Assert.Equal(("FONT", "TTF", "Brandface", "Bold Italic"), (onKit["Kind"].GetString(), onKit["Format"].GetString(), onKit["FontFamily"].GetString(), onKit["FontStyle"].GetString()));
        Assert.Equal("DATA_NOT_VALID", onProject.Code);
        Assert.Equal("ASSET_FORMAT_NOT_SUPPORTED", text.Code);
        Assert.Equal("NOT_FOUND", others.Code);
    }

    [Fact]
    public async Task ListAssets_lists_the_project_and_kit_assets_fonts_and_voice_only_when_asked()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit();
        // The project uses the kit, so the kit's assets appear in the project's list.
        var project = await studio.Project("Launch", new { BrandKitId = kit });
        await KitAsset(studio, kit, Bytes.Ttf("Brandface", "Bold"), "brand.ttf", "font/ttf");
        await KitAsset(studio, kit, Bytes.Png(2, 2), "kit.png", "image/png");
        // One image linked to the project itself.
        await studio.Image("maya", project);
        // The saved voice line is what the VOICE/AUDIO entry comes from, listed only when
        // IncludeVoice is set.
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Hello" } } });

        // Each asset becomes "Source/Kind" and the list is sorted, so the checks do not depend on
        // list order.
        static List<string?> Kinds(Reply reply) => reply.Data.EnumerateArray().Select(a => a.GetProperty("Source").GetString() + "/" + a.GetProperty("Kind").GetString()).Order().ToList<string?>();
        // By default the project image and the kit image are listed and the kit font is not.
        Assert.Equal(new[] { "MEDIA/IMAGE", "MEDIA/IMAGE" }, Kinds(await studio.Ok("maya", "ListAssets", new { ProjectId = project })));
        // Kind given in lower case still selects the font, and then only the font.
        Assert.Equal(new[] { "MEDIA/FONT" }, Kinds(await studio.Ok("maya", "ListAssets", new { ProjectId = project, Kind = "font" })));
        Assert.Equal(new[] { "MEDIA/IMAGE", "MEDIA/IMAGE", "VOICE/AUDIO" }, Kinds(await studio.Ok("maya", "ListAssets", new { ProjectId = project, IncludeVoice = true })));
    }

    [Fact]
    public async Task UpdateBrandAsset_renames_and_tags_an_image_as_a_logo()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit();
        var image = await KitAsset(studio, kit, Bytes.Png(2, 2), "a.png", "image/png");
        var sound = await KitAsset(studio, kit, Bytes.Wav(1), "a.wav", "audio/wav");

        // FileName drops the folder, and LogoType and LogoTone are stored upper-cased: symbol
        // becomes SYMBOL and dark becomes DARK.
        var updated = await studio.Ok("maya", "UpdateBrandAsset", new { AssetId = image, FileName = "dir/mark.png", LogoType = "symbol", LogoTone = "dark" });

        Assert.Equal(("mark.png", "SYMBOL", "DARK"), (updated["FileName"].GetString(), updated["LogoType"].GetString(), updated["LogoTone"].GetString()));
        // Only an image may take a logo type, so the WAV asset is refused.
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "UpdateBrandAsset", new { AssetId = sound, LogoType = "LOGO" })).Code);
        // A tone outside the accepted set is refused.
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "UpdateBrandAsset", new { AssetId = image, LogoTone = "pink" })).Code);
        // Once the image is the kit's logo, clearing its LogoType with an empty string is refused
        // as ASSET_IN_USE.
        await studio.Ok("maya", "SaveBrandKit", new { Id = kit, LogoAssetId = image });
        Assert.Equal("ASSET_IN_USE", (await studio.Call("maya", "UpdateBrandAsset", new { AssetId = image, LogoType = "" })).Code);
    }

    [Fact]
    public async Task DeleteBrandAsset_is_refused_while_the_kit_or_a_project_uses_it()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit();
        var logo = await KitAsset(studio, kit, Bytes.Png(2, 2), "logo.png", "image/png");
        var picture = await KitAsset(studio, kit, Bytes.Png(2, 2), "pic.png", "image/png");
        var spare = await KitAsset(studio, kit, Bytes.Png(2, 2), "spare.png", "image/png");
        await studio.Ok("maya", "SaveBrandKit", new { Id = kit, LogoAssetId = logo });
        var project = await studio.Project("Poster", new { BrandKitId = kit });
        // A timeline whose single image clip uses the picture, which ties that asset to the
        // project.
        await studio.Ok("maya", "SaveTimeline", new { ProjectId = project, Version = 1, Scenes = new[] { new { Duration = 2, Clips = new[] { new { Type = "image", Props = new { assetId = picture } } } } } });

        var asLogo = await studio.Call("maya", "DeleteBrandAsset", new { AssetId = logo });
        var inProject = await studio.Call("maya", "DeleteBrandAsset", new { AssetId = picture });
        await studio.Ok("maya", "DeleteBrandAsset", new { AssetId = spare });

        // Each refusal's Detail names what holds the asset: the kit's logo role, or the project by
        // its name.
        Assert.Equal(("ASSET_IN_USE", "the kit's primary logo"), (asLogo.Code, asLogo.Detail));
        Assert.Equal(("ASSET_IN_USE", "used in Poster"), (inProject.Code, inProject.Detail));
        // The asset nothing uses is deleted and its row is gone from ASSETS.
        Assert.Empty(await studio.Rows("ASSETS", "Id", spare));
    }

    [Fact]
    public async Task Motion_elements_are_saved_listed_renamed_and_deleted_with_project_assets_moved_to_the_kit()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit();
        var project = await studio.Project();
        var image = await studio.Image("maya", project);

        // Saved with a project image, a fade In preset and a Width of 9000, a Width the listing
        // shows as null.
        var id = (await studio.Ok("maya", "SaveMotionElement", new { BrandKitId = kit, ProjectId = project, Name = "Glow", Type = "image", Duration = 1.5, Props = new { assetId = image }, In = new { preset = "fade" }, Width = 9000 })).Id;
        // A save with only Id and Name renames the element and keeps its Duration of 1.5.
        await studio.Ok("maya", "SaveMotionElement", new { Id = id, Name = "Glow 2" });
        // Another organization's manager can neither rename nor delete the element.
        Assert.Equal(("NOT_FOUND", "NOT_FOUND"), ((await studio.Call("otto", "SaveMotionElement", new { Id = id, Name = "Taken" })).Code, (await studio.Call("otto", "DeleteMotionElement", new { Id = id })).Code));
        // Listed as "mark", who can read kits without managing them.
        var listed = (await studio.Ok("mark", "ListMotionElements", new { BrandKitId = kit }))["MotionElements"][0];
        await studio.Ok("maya", "DeleteMotionElement", new { Id = id });

        Assert.Equal(("Glow 2", 1.5, JsonValueKind.Null), (listed.GetProperty("Name").GetString(), listed.GetProperty("Duration").GetDouble(), listed.GetProperty("Width").ValueKind));
        var moved = listed.GetProperty("Props").GetProperty("assetId").GetString();
        // The element's assetId no longer names the project image.
        Assert.NotEqual(image, moved);
        // It now names an asset whose BrandKit column is the kit.
        Assert.Equal(kit, (await studio.Rows("ASSETS", "Id", moved))[0].GetProperty("BrandKit").GetString());
        // After the delete, the kit lists no motion elements.
        Assert.Empty((await studio.Ok("maya", "ListMotionElements", new { BrandKitId = kit }))["MotionElements"].EnumerateArray());
    }

    /// <summary>
    /// Each payload breaks one rule: an unknown type, a duration of 0.1, Props given as an array
    /// instead of an object, typewriter as an Out preset, and an image asset that belongs to a
    /// project rather than to the kit.
    /// </summary>
    [Theory]
    [InlineData("{\"Name\":\"E\",\"Type\":\"sparkle\",\"Duration\":1,\"Props\":{}}")]
    [InlineData("{\"Name\":\"E\",\"Type\":\"text\",\"Duration\":0.1,\"Props\":{}}")]
    [InlineData("{\"Name\":\"E\",\"Type\":\"text\",\"Duration\":1,\"Props\":[]}")]
    [InlineData("{\"Name\":\"E\",\"Type\":\"text\",\"Duration\":1,\"Props\":{},\"Out\":{\"preset\":\"typewriter\"}}")]
    [InlineData("{\"Name\":\"E\",\"Type\":\"image\",\"Duration\":1,\"Props\":{\"assetId\":\"PROJECT_ASSET\"}}")]
    public async Task SaveMotionElement_refuses_unknown_types_timing_props_presets_and_foreign_assets(string payload)
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit();
        var image = await studio.Image("maya", await studio.Project());
        // The project image's id replaces the placeholder word, which only the last case contains.
        var body = JsonSerializer.Deserialize<Dictionary<string, object>>(payload.Replace("PROJECT_ASSET", image))!;
        // Every payload is saved onto the kit.
        body["BrandKitId"] = kit;
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "SaveMotionElement", body)).Code);
    }
}
