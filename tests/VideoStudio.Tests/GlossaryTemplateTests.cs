/*
 * Exercises glossaries, their terms, pronunciation previews and project templates through the
 * app's commands, acting as different users: maya manages, mark only reads, and otto is kept out
 * of this organization's data. Each test starts a fresh Studio, builds what it needs with Ok,
 * reads refusals from the Code and Detail of Call, and uses Rows to see what was or was not
 * stored.
 */
using System.Text.Json;

namespace VideoStudio.Tests;

public class GlossaryTemplateTests
{
    /// <summary>
    /// Builds a term body with no pronunciations unless spoken text is given, in which case it
    /// holds exactly one, tagged with the optional language.
    /// </summary>
    private static object Term(string term, string? spoken = null, string? language = null) => new
    {
        Term = term,
        Pronunciations = spoken == null ? Array.Empty<object>() : new object[] { new { Language = language, Spoken = spoken } },
    };

    [Fact]
    public async Task Glossaries_are_saved_listed_with_counts_loaded_and_deleted_within_the_organization()
    {
        var studio = await Studio.Start();
        var id = (await studio.Ok("maya", "SaveGlossary", new { Name = "Brand words", Description = "Names" })).Id;
        await studio.Ok("maya", "SaveGlossaryTerm", new { GlossaryId = id, Term = "Acme", DoNotTranslate = true, Pronunciations = new[] { new { Spoken = "Ack-mee" } }, Translations = new[] { new { Language = "de", Text = "Acme" } } });
        // The brand kit is linked to the glossary so that deleting the glossary can later be shown
        // to clear that link.
        var kit = await studio.Kit("Acme", new { GlossaryId = id });
        // The rename sends only Id and Name, yet the listing still expects the description
        // "Names", so an update keeps the fields it is not given.
        await studio.Ok("maya", "SaveGlossary", new { Id = id, Name = "Words" });

        // mark made nothing here but still lists the glossary, because glossaries are shared
        // across the organization.
        var listed = (await studio.Ok("mark", "ListGlossaries"))["Glossaries"][0];
        var loaded = await studio.Ok("mark", "GetGlossary", new { GlossaryId = id });
        var outsider = await studio.Ok("otto", "ListGlossaries");
        await studio.Ok("maya", "DeleteGlossary", new { GlossaryId = id });

        // The single term has one pronunciation, one translation and the do-not-translate flag, so
        // every count is 1.
        Assert.Equal(("Words", "Names", 1, 1, 1, 1), (listed.GetProperty("Name").GetString(), listed.GetProperty("Description").GetString(), listed.GetProperty("Terms").GetInt32(),
            listed.GetProperty("Pronunciations").GetInt32(), listed.GetProperty("Translations").GetInt32(), listed.GetProperty("DoNotTranslate").GetInt32()));
        // The stored pronunciation comes back under the lower-case key spoken, though it was sent
        // as Spoken.
        Assert.Equal("Ack-mee", loaded["Terms"][0].GetProperty("Pronunciations")[0].GetProperty("spoken").GetString());
        Assert.Equal(kit, loaded["BrandKits"][0].GetProperty("Id").GetString());
        Assert.Empty(outsider["Glossaries"].EnumerateArray());
        Assert.Equal("NOT_FOUND", (await studio.Call("otto", "GetGlossary", new { GlossaryId = id })).Code);
        // After deletion the kit remains but its GlossaryId is JSON null, and no term rows
        // survive.
        Assert.Equal(JsonValueKind.Null, (await studio.Ok("maya", "GetBrandKit", new { BrandKitId = kit }))["GlossaryId"].ValueKind);
        Assert.Empty(await studio.Rows("GLOSSARY_TERMS"));
    }

    [Fact]
    public async Task Glossary_terms_are_unique_per_glossary_ignoring_case_and_deleted_by_id()
    {
        var studio = await Studio.Start();
        var one = (await studio.Ok("maya", "SaveGlossary", new { Name = "One" })).Id;
        var two = (await studio.Ok("maya", "SaveGlossary", new { Name = "Two" })).Id;
        var term = (await studio.Ok("maya", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = one }, Term("Acme")))).Id;

        // Within one glossary a spelling that differs only in case clashes, and Detail echoes the
        // rejected spelling.
        var clash = await studio.Call("maya", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = one }, Term("ACME")));
        // The same spelling is allowed in a second glossary, since uniqueness holds per glossary.
        await studio.Ok("maya", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = two }, Term("ACME")));
        // Re-saving the term under its own id with new casing is not a clash with itself.
        var recased = await studio.Ok("maya", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = one, Id = term }, Term("ACME")));
        // A term id sent with a glossary it does not belong to is answered NOT_FOUND rather than
        // being moved.
        var elsewhere = await studio.Call("maya", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = two, Id = term }, Term("Other")));
        await studio.Ok("maya", "DeleteGlossaryTerm", new { Id = term });

        Assert.Equal(("GLOSSARY_TERM_TAKEN", "ACME"), (clash.Code, clash.Detail));
        Assert.Equal("ACME", recased["Term"].GetString());
        Assert.Equal("NOT_FOUND", elsewhere.Code);
        // The first delete removed the term, so deleting it again finds nothing.
        Assert.Equal("NOT_FOUND", (await studio.Call("maya", "DeleteGlossaryTerm", new { Id = term })).Code);
        // mark can read glossaries but may not change them.
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("mark", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = one }, Term("X")))).Code);
    }

    /// <summary>
    /// Each payload breaks one rule; the single save and the import must report the same detail,
    /// the import's prefixed with the index of the bad term.
    /// </summary>
    [Theory]
    [InlineData("{\"Term\":\"\"}", "Term: 1 to 100 characters")]
    [InlineData("{\"Term\":\"T\",\"Pronunciations\":[{\"Spoken\":\" \"}]}", "Pronunciations[0].Spoken: 1 to 200 characters")]
    [InlineData("{\"Term\":\"T\",\"Pronunciations\":[{\"Spoken\":\"t\",\"Language\":\"english\"}]}", "Pronunciations[0].Language: a language code such as en or pt-BR")]
    [InlineData("{\"Term\":\"T\",\"Translations\":[{\"Text\":\"t\"}]}", "Translations[0].Language: a language code such as en or pt-BR")]
    [InlineData("{\"Term\":\"T\",\"Translations\":[{\"Language\":\"de\",\"Text\":\"a\"},{\"Language\":\"de\",\"Text\":\"b\"}]}", "Translations[1]: one per language, text 1 to 200 characters")]
    public async Task Glossary_term_checks_name_the_field_at_fault(string payload, string detail)
    {
        var studio = await Studio.Start();
        var glossary = (await studio.Ok("maya", "SaveGlossary", new { Name = "G" })).Id;
        var body = JsonSerializer.Deserialize<Dictionary<string, object>>(payload)!;
        body["GlossaryId"] = glossary;
        var single = await studio.Call("maya", "SaveGlossaryTerm", body);
        // The bad body sits second, behind a valid term, so the import's detail starts with
        // Terms[1].
        var import = await studio.Call("maya", "ImportGlossaryTerms", new { GlossaryId = glossary, Terms = new[] { Term("Fine"), body } });
        Assert.Equal(("DATA_NOT_VALID", detail), (single.Code, single.Detail));
        Assert.Equal(("DATA_NOT_VALID", "Terms[1]." + detail), (import.Code, import.Detail));
        // Neither call stored anything, not even the valid first term of the import, so an import
        // is checked in full before any write.
        Assert.Empty(await studio.Rows("GLOSSARY_TERMS"));
    }

    [Fact]
    public async Task ImportGlossaryTerms_adds_new_terms_and_updates_known_ones_by_name()
    {
        var studio = await Studio.Start();
        var glossary = (await studio.Ok("maya", "SaveGlossary", new { Name = "G" })).Id;
        await studio.Ok("maya", "SaveGlossaryTerm", Studio.Merge(new { GlossaryId = glossary }, Term("Acme")));

        // "acme" matches the stored "Acme" ignoring case and updates it to the new spelling;
        // "Zeta" and "ZETA" collapse into one new term where the later entry wins, giving Added 1
        // and Updated 1.
        var imported = await studio.Ok("maya", "ImportGlossaryTerms", new { GlossaryId = glossary, Terms = new[] { Term("acme", "Ack-mee"), Term("Zeta"), Term("ZETA", "Zay-ta") } });

        Assert.Equal((1, 1), (imported["Added"].GetInt32(), imported["Updated"].GetInt32()));
        var terms = (await studio.Ok("maya", "GetGlossary", new { GlossaryId = glossary }))["Terms"].EnumerateArray().ToList();
        Assert.Equal(new[] { "acme", "ZETA" }, terms.Select(t => t.GetProperty("Term").GetString()));
        Assert.Equal("Zay-ta", terms[1].GetProperty("Pronunciations")[0].GetProperty("spoken").GetString());
        // An import with an empty Terms list is refused.
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "ImportGlossaryTerms", new { GlossaryId = glossary, Terms = Array.Empty<object>() })).Code);
    }

    /// <summary>
    /// Cases: the two-word term wins over its one-word prefix and matching ignores case; a term
    /// inside a longer word is left alone; a symbol term such as C++ is still found, while C# is no
    /// term.
    /// </summary>
    [Theory]
    [InlineData("Acme Cloud beats acme.", "Ack-mee Klowd beats Ack-mee.")]
    [InlineData("Acmes and subacme stay", "Acmes and subacme stay")]
    [InlineData("We love C++ and C#", "We love see plus plus and C#")]
    public async Task PreviewPronunciation_speaks_the_glossary_substitutions(string text, string spoken)
    {
        var studio = await Studio.Start();
        var glossary = (await studio.Ok("maya", "SaveGlossary", new { Name = "G" })).Id;
        // The Acme Cloud pronunciation is tagged de, yet the first case expects it spoken with an
        // en-US voice.
        await studio.Ok("maya", "ImportGlossaryTerms", new { GlossaryId = glossary, Terms = new[] { Term("Acme", "Ack-mee"), Term("Acme Cloud", "Ack-mee Klowd", "de"), Term("C++", "see plus plus"), Term("Same", "Same") } });

        var preview = await studio.Ok("maya", "PreviewPronunciation", new { GlossaryId = glossary, Text = text, Voice = "en-US-Ava" });

        Assert.Equal(spoken, preview["Spoken"].GetString());
        // The audio is Base64 WAV data, checked by its first four bytes.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(preview["AudioBase64"].GetString()!), 0, 4));
        Assert.True(preview["Duration"].GetDouble() >= 0.5);
    }

    [Fact]
    public async Task PreviewPronunciation_needs_text_and_a_known_voice()
    {
        var studio = await Studio.Start();
        // Empty text is refused first; a missing voice and an unknown voice get separate codes.
        Assert.Equal("DATA_NOT_VALID", (await studio.Call("maya", "PreviewPronunciation", new { Text = "", Voice = "en-US-Ava" })).Code);
        Assert.Equal("VOICE_REQUIRED", (await studio.Call("maya", "PreviewPronunciation", new { Text = "Hi" })).Code);
        Assert.Equal("VOICE_NOT_AVAILABLE", (await studio.Call("maya", "PreviewPronunciation", new { Text = "Hi", Voice = "xx-Nobody" })).Code);
    }

    [Fact]
    public async Task SaveAsTemplate_then_ListTemplates_and_CreateProjectFromTemplate_rebuild_the_project()
    {
        var studio = await Studio.Start();
        // A music preset is set on the project so the template and the project made from it can be
        // shown to carry it.
        var project = await studio.Project("Promo", new { Music = new { preset = "ambient-pulse" } });
        var image = await studio.Image("maya", project);
        // The scenes last 2 and 3 seconds, which the listing must report as 2 scenes with Duration
        // 5.
        var timeline = await studio.Ok("maya", "SaveTimeline", new { ProjectId = project, Version = 1, Scenes = new object[]
        {
            new { Name = "One", Duration = 2, Clips = new[] { new { Type = "image", Props = new { assetId = image } } } },
            new { Name = "Two", Duration = 3, Clips = Array.Empty<object>() },
        } });
        var sceneTwo = timeline["Scenes"][1].GetProperty("Id").GetString();
        // The voice line is tied to the second scene so the copy can be shown to point at its own
        // second scene.
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Second scene", SceneId = sceneTwo } } });

        var template = (await studio.Ok("maya", "SaveAsTemplate", new { ProjectId = project, Description = "Two scenes" })).Id;
        // mark lists the template maya saved; its name is taken from the project because no Name
        // was sent.
        var listed = (await studio.Ok("mark", "ListTemplates")).Data[0];
        // The format is chosen at creation, while the voice en-US-Ava is never sent and arrives as
        // the default.
        var created = (await studio.Ok("maya", "CreateProjectFromTemplate", new { TemplateId = template, Name = "From template", Format = "1x1" })).Id;

        Assert.Equal(("Promo", "Two scenes", 2, 5.0), (listed.GetProperty("Name").GetString(), listed.GetProperty("Description").GetString(), listed.GetProperty("SceneCount").GetInt32(), listed.GetProperty("Duration").GetDouble()));
        var copy = await studio.Ok("maya", "GetProject", new { ProjectId = created });
        Assert.Equal(("1x1", 5.0, "ambient-pulse", "en-US-Ava"), (copy["Format"].GetString(), copy["Duration"].GetDouble(), copy["Music"].GetProperty("preset").GetString(), copy["Voice"].GetString()));
        Assert.Equal(new[] { "One", "Two" }, copy["Scenes"].EnumerateArray().Select(s => s.GetProperty("Name").GetString()));
        var copiedImage = copy["Scenes"][0].GetProperty("Clips")[0].GetProperty("Props").GetProperty("assetId").GetString();
        // The image clip in the new project refers to an asset row owned by that project.
        Assert.Equal(created, (await studio.Rows("ASSETS", "Id", copiedImage))[0].GetProperty("Project").GetString());
        var line = copy["VoiceLines"][0];
        // The copied line starts as PENDING and refers to the new project's scene, not the
        // original's.
        Assert.Equal(("PENDING", copy["Scenes"][1].GetProperty("Id").GetString()), (line.GetProperty("Status").GetString(), line.GetProperty("SceneId").GetString()));
        // otto sees no templates from this organization.
        Assert.Empty((await studio.Ok("otto", "ListTemplates")).Data.EnumerateArray());
    }

    [Fact]
    public async Task SaveAsTemplate_updates_a_template_in_place_replacing_its_asset_copies()
    {
        var studio = await Studio.Start();
        var project = await studio.Project("Promo");
        await studio.Image("maya", project);
        var template = (await studio.Ok("maya", "SaveAsTemplate", new { ProjectId = project, Name = "T" })).Id;
        // Asset copies held by a template have a null Project, which is how the first save's
        // copies are picked out.
        var firstCopies = (await studio.Rows("ASSETS")).Where(a => a.GetProperty("Project").ValueKind == JsonValueKind.Null).Select(a => a.GetProperty("Id").GetString()).ToList();

        // Saving with TemplateId returns the same id instead of creating another template.
        Assert.Equal(template, (await studio.Ok("maya", "SaveAsTemplate", new { ProjectId = project, TemplateId = template })).Id);

        var templates = (await studio.Ok("maya", "ListTemplates")).Data.EnumerateArray().ToList();
        // No Name is sent on the second save, so the name stays T and only one template exists.
        Assert.Equal("T", Assert.Single(templates).GetProperty("Name").GetString());
        // The asset copy from the first save is deleted when the template is refreshed.
        Assert.Empty(await studio.Rows("ASSETS", "Id", firstCopies.Single()));
        // A member can list templates but may not create a project from one.
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("mark", "CreateProjectFromTemplate", new { TemplateId = template, Name = "X" })).Code);
    }
}
