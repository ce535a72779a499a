/*
 * Manages the terms of a pronunciation glossary and turns them into a text rewriter for narration.
 * It also lists a brand kit's motion elements. Each public entry point runs its work inside Run,
 * checks the caller's role, reads a JSON model and validates term input through CheckTerm before
 * touching the glossary terms collection. Term text is unique within a glossary, ignoring case.
 * Pronouncer compiles a set of stored terms into one regex replacement, which PreviewPronunciation
 * and ProjectPronouncer use to rewrite text before it is spoken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.Abstractions.Media;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Dorravel.Workspace.App.VideoStudio.Helpers;
using Dorravel.Workspace.App.VideoStudio.Interfaces;
using Dorravel.Workspace.App.VideoStudio.Models;

namespace Dorravel.Workspace.App.VideoStudio;

public partial class VideoStudioApp : DorravelWorkspaceAppBase, IVideoStudioApp
{
    /// <summary>
    /// Creates a term when Id is blank and updates the given term otherwise. The response is built
    /// from the row as re-read after the write.
    /// </summary>
    public Task<APIResult> SaveGlossaryTerm(object obj) =>
        Run("SaveGlossaryTerm", async () =>
        {
            await RequireManager();
            var userId = await RequireUser();
            var input = VideoStudioJson.Read<SaveGlossaryTermModel>(obj)
                ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "");
            var glossary = await RequireGlossary(input.GlossaryId);
            var glossaryId = RowId(glossary);
            Guid? id = string.IsNullOrWhiteSpace(input.Id) ? null : ParseId(input.Id, nameof(input.Id));
            var data = CheckTerm(input, "");
            // All of the glossary's terms are loaded once and serve both the ownership check and
            // the duplicate check below.
            var terms = await Query("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", new List<DatabaseQuerySearchItem> { Eq("Glossary", glossaryId) });

            // The Id must belong to this glossary, so an Id from another glossary gets NOT_FOUND
            // even though the row exists.
            if (id is not null && terms.All(term => RowId(term) != id))
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.Id));
            }

            // The row being edited is excluded, so recasing its own text passes: "API" saved as
            // "Api" is allowed. A new "api" beside an existing "API" is rejected.
            if (terms.Any(term => RowId(term) != id && string.Equals(Text(term, "Term"), data["Term"] as string, StringComparison.OrdinalIgnoreCase)))
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().GLOSSARY_TERM_TAKEN, data["Term"] as string);
            }

            if (id is null)
            {
                // Glossary is set only on insert, so an update never moves a term to another
                // glossary.
                data["Glossary"] = glossaryId;
                id = await Insert("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", data, userId);
            }
            else
            {
                await Update("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", id.Value, data);
            }

            // The row is read back after the write so the returned view matches what was stored.
            var row = await FindRow("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", id.Value);
            return SuccessCodes.Get().VideoStudioApp().GLOSSARY_TERM_SAVED.GetAPIResult(TermView(row!));
        });

    public Task<APIResult> DeleteGlossaryTerm(object obj) =>
        Run("DeleteGlossaryTerm", async () =>
        {
            await RequireManager();
            var input = VideoStudioJson.Read<GlossaryTermIdModel>(obj) ?? new GlossaryTermIdModel();
            var id = ParseId(input.Id, nameof(input.Id));

            // An unknown Id is reported as NOT_FOUND before any delete is attempted. The term's
            // glossary is not checked here.
            if (await FindRow("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", id) is null)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, nameof(input.Id));
            }

            await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel { Collection = "HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", Id = id });
            return SuccessCodes.Get().VideoStudioApp().GLOSSARY_TERM_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id });
        });

    public Task<APIResult> ImportGlossaryTerms(object obj) =>
        Run("ImportGlossaryTerms", async () =>
        {
            await RequireManager();
            var userId = await RequireUser();
            var input = VideoStudioJson.Read<ImportGlossaryTermsModel>(obj)
                ?? throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, "");
            var glossaryId = RowId(await RequireGlossary(input.GlossaryId));
            var entries = input.Terms ?? new List<SaveGlossaryTermModel>();

            // The import must hold between 1 and MaxImportTerms entries; a missing list counts as
            // zero.
            if (entries.Count is 0 or > MaxImportTerms)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Terms: 1 to {MaxImportTerms}");
            }

            // Every entry is validated before any write, so one bad entry fails the whole import.
            // Its error is prefixed with its position, such as "Terms[3].".
            var checkedTerms = entries
                .Select((term, i) => CheckTerm(term, $"Terms[{i}]."))
                .ToList();
            var terms = await Query("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", new List<DatabaseQuerySearchItem> { Eq("Glossary", glossaryId) });
            // Existing rows are keyed by term text, ignoring case. If stored rows already share a
            // key, the first one is the one updated.
            var existing = terms
                .GroupBy(row => Text(row, "Term") ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            var added = 0;
            var updated = 0;

            // Duplicates within the import collapse, ignoring case, and the last one wins. With
            // "Kubernetes" at index 0 and "kubernetes" at index 3, only index 3 is written.
            foreach (var data in checkedTerms
                         .GroupBy(term => (string)term["Term"]!, StringComparer.OrdinalIgnoreCase)
                         .Select(group => group.Last()))
            {
                // A matching existing term is overwritten in place and keeps its glossary;
                // anything else is inserted into this glossary.
                if (existing.TryGetValue((string)data["Term"]!, out var row))
                {
                    await Update("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", RowId(row), data);
                    updated++;
                }
                else
                {
                    data["Glossary"] = glossaryId;
                    await Insert("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", data, userId);
                    added++;
                }
            }

            // The counts cover distinct terms after collapsing, not the number of entries sent.
            return SuccessCodes.Get().VideoStudioApp().GLOSSARY_IMPORTED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Added"] = added,
                ["Updated"] = updated
            });
        });

    public Task<APIResult> PreviewPronunciation(object obj) =>
        Run("PreviewPronunciation", async () =>
        {
            await RequireManager();
            var input = VideoStudioJson.Read<PreviewPronunciationModel>(obj) ?? new PreviewPronunciationModel();
            var text = input.Text?.Trim() ?? "";

            // The trimmed sample must be 1 to MaxSampleLength characters.
            if (text.Length is 0 or > MaxSampleLength)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"Text: 1 to {MaxSampleLength} characters");
            }

            // A voice that fails the check comes back null and is reported as VOICE_REQUIRED.
            var voice = await CheckedVoice(input.Voice ?? "", null)
                        ?? throw Fail(ErrorCodes.Get().VideoStudioApp().VOICE_REQUIRED, "");
            // With no GlossaryId the text is spoken unchanged. With one, the glossary must exist
            // and its terms rewrite the text.
            var pronounce = string.IsNullOrWhiteSpace(input.GlossaryId)
                ? (Func<string, string>)(value => value)
                : Pronouncer(await TermsOf(RowId(await RequireGlossary(input.GlossaryId))));
            // The rewritten text is returned as Spoken so the caller can see exactly what was
            // synthesized.
            var said = pronounce(text);
            var speech = await Synthesize(said, voice);
            return SuccessCodes.Get().VideoStudioApp().PRONUNCIATION_PREVIEWED.GetAPIResult(new Dictionary<string, object?>
            {
                ["Spoken"] = said,
                ["AudioBase64"] = Convert.ToBase64String(speech.Bytes),
                ["MimeType"] = speech.MimeType,
                ["Duration"] = speech.Duration
            });
        });

    // The glossary narration uses: from the project's brand kit, nothing else.
    private async Task<Func<string, string>> ProjectPronouncer(Dictionary<string, object?> projectRow)
    {
        // Without a brand kit, a found brand kit row or a glossary on it, the term list stays
        // empty and Pronouncer yields a function that returns text unchanged.
        var brandKit = GuidOf(projectRow, "BrandKit") is { } brandKitId
            ? await FindRow("HWS_APP_VIDEO_STUDIO_BRAND_KITS", brandKitId)
            : null;
        var terms = brandKit is not null && GuidOf(brandKit, "Glossary") is { } glossaryId
            ? await TermsOf(glossaryId)
            : new List<Dictionary<string, object?>>();
        return Pronouncer(terms);
    }

    private async Task<List<Dictionary<string, object?>>> TermsOf(Guid glossaryId) =>
        await Query("HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS", new List<DatabaseQuerySearchItem> { Eq("Glossary", glossaryId) });

    // One expression for the whole set; terms with no spoken difference are skipped.
    private static Func<string, string> Pronouncer(List<Dictionary<string, object?>> terms)
    {
        // Maps each trimmed term to its spoken form, ignoring case. A later term with the same
        // text overwrites an earlier one.
        var said = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var term in terms)
        {
            var entries = Entries(term, "Pronunciations");
            // A pronunciation with no language, meaning every language, is preferred. Otherwise
            // the first entry is used.
            var entry = entries.FirstOrDefault(e => string.IsNullOrEmpty(e.GetValueOrDefault("language") as string))
                        ?? entries.FirstOrDefault();
            var termText = Text(term, "Term");
            var spoken = entry?.GetValueOrDefault("spoken") as string;

            // A term is kept only when both texts are non-empty and they differ, with case
            // counting as a difference.
            if (termText is { Length: > 0 } && spoken is { Length: > 0 } && !string.Equals(termText, spoken, StringComparison.Ordinal))
            {
                said[termText.Trim()] = spoken;
            }
        }

        // With no usable terms, no regex is built and text passes through unchanged.
        if (said.Count is 0)
        {
            return text => text;
        }

        // Longer terms go first so that the alternation prefers them; "New York City" wins over
        // "New York". The one-second timeout bounds each match.
        var pattern = new Regex(
            string.Join("|", said.Keys
                .OrderByDescending(word => word.Length)
                .Select(word => WordBoundary(word, true) + Regex.Escape(word) + WordBoundary(word, false))),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // The matched text is looked up ignoring case. If "SQL" is spoken as "sequel", then "sql"
        // in the text becomes "sequel" too; an unmatched value is kept as is.
        return text => pattern.Replace(text, match => said.TryGetValue(match.Value, out var value) ? value : match.Value);
    }

    /// <summary>
    /// The value is parsed as an id, and a glossary that does not exist is reported as NOT_FOUND
    /// under GlossaryId.
    /// </summary>
    private async Task<Dictionary<string, object?>> RequireGlossary(string? value)
    {
        var id = ParseId(value, "GlossaryId");
        return await FindRow("HWS_APP_VIDEO_STUDIO_GLOSSARIES", id)
               ?? throw Fail(ErrorCodes.Get().VideoStudioApp().NOT_FOUND, "GlossaryId");
    }

    // Validates one term row; the error path names the culprit.
    private static Dictionary<string, object?> CheckTerm(SaveGlossaryTermModel input, string where)
    {
        // The term is trimmed before its length is checked, so whitespace alone counts as empty.
        var term = input.Term?.Trim() ?? "";

        if (term.Length is 0 or > MaxTermLength)
        {
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{where}Term: 1 to {MaxTermLength} characters");
        }

        var pronunciations = new List<Dictionary<string, object?>>();

        // Each pronunciation needs spoken text of 1 to MaxSpokenLength characters. The sample is
        // optional and limited to MaxSampleLength characters.
        foreach (var (item, i) in (input.Pronunciations ?? new List<PronunciationInput>()).Select((item, i) => (item, i)))
        {
            var spoken = item.Spoken?.Trim() ?? "";

            if (spoken.Length is 0 or > MaxSpokenLength)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{where}Pronunciations[{i}].Spoken: 1 to {MaxSpokenLength} characters");
            }

            var sample = item.Sample?.Trim() ?? "";

            if (sample.Length > MaxSampleLength)
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{where}Pronunciations[{i}].Sample: up to {MaxSampleLength} characters");
            }

            pronunciations.Add(new Dictionary<string, object?>
            {
                ["language"] = CheckLanguage(item.Language, allowAll: true, $"{where}Pronunciations[{i}]"),
                ["spoken"] = spoken,
                ["sample"] = sample.Length is 0 ? null : sample
            });
        }

        var translations = new List<Dictionary<string, object?>>();
        // Language codes are compared ignoring case, so "en" and "EN" count as the same
        // translation language.
        var translatedLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (item, i) in (input.Translations ?? new List<TranslationInput>()).Select((item, i) => (item, i)))
        {
            var language = CheckLanguage(item.Language, allowAll: false, $"{where}Translations[{i}]");
            var text = item.Text?.Trim() ?? "";

            // Bad text length and a repeated language share one error that states both rules.
            if (text.Length is 0 or > MaxSpokenLength || !translatedLanguages.Add(language!))
            {
                throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{where}Translations[{i}]: one per language, text 1 to {MaxSpokenLength} characters");
            }

            translations.Add(new Dictionary<string, object?> { ["language"] = language, ["text"] = text });
        }

        // The entry caps are checked only after every entry has passed validation, so a bad entry
        // is reported before an over-long list.
        if (pronunciations.Count > MaxTermEntries || translations.Count > MaxTermEntries)
        {
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{where}: at most {MaxTermEntries} pronunciations and {MaxTermEntries} translations");
        }

        // Pronunciations and translations are stored as serialized JSON, which Entries parses back
        // when the row is read.
        return new Dictionary<string, object?>
        {
            ["Term"] = term,
            ["DoNotTranslate"] = input.DoNotTranslate ?? false,
            ["Pronunciations"] = VideoStudioJson.Serialize(pronunciations),
            ["Translations"] = VideoStudioJson.Serialize(translations)
        };
    }

    // "" only where it is allowed: as a pronunciation language meaning every language.
    private static string? CheckLanguage(string? value, bool allowAll, string where)
    {
        // Blank input becomes null only when allowAll is set. Otherwise it must match LanguageCode
        // like any other value.
        var language = value?.Trim() ?? "";

        if (language.Length is 0 && allowAll)
        {
            return null;
        }

        if (!LanguageCode.IsMatch(language))
        {
            throw Fail(ErrorCodes.Get().VideoStudioApp().DATA_NOT_VALID, $"{where}.Language: a language code such as en or pt-BR");
        }

        return language;
    }

    /// <summary>
    /// A missing or non-list column yields an empty list, and items that are not objects are
    /// dropped.
    /// </summary>
    private static List<Dictionary<string, object?>> Entries(Dictionary<string, object?> term, string column) =>
        (VideoStudioJson.Get(term, column) as List<object?> ?? new List<object?>())
        .OfType<Dictionary<string, object?>>()
        .ToList();

    /// <summary>
    /// UpdatedOn falls back to CreatedOn for glossaries that have never been edited.
    /// </summary>
    private static Dictionary<string, object?> GlossaryView(Dictionary<string, object?> row) => new()
    {
        ["Id"] = RowId(row),
        ["Name"] = Text(row, "Name"),
        ["Description"] = Text(row, "Description"),
        ["UpdatedOn"] = Date(row, "UpdatedOn") ?? Date(row, "CreatedOn")
    };

    /// <summary>
    /// DoNotTranslate goes through ToBool, and the JSON columns are parsed back into lists of
    /// entries.
    /// </summary>
    private static Dictionary<string, object?> TermView(Dictionary<string, object?> row) => new()
    {
        ["Id"] = RowId(row),
        ["Term"] = Text(row, "Term"),
        ["DoNotTranslate"] = VideoStudioJson.ToBool(VideoStudioJson.Get(row, "DoNotTranslate")),
        ["Pronunciations"] = Entries(row, "Pronunciations"),
        ["Translations"] = Entries(row, "Translations")
    };

    /// <summary>
    /// Any signed-in user may list these. CanManage tells the caller whether the user is a project
    /// manager.
    /// </summary>
    public Task<APIResult> ListMotionElements(object obj) =>
        Run("ListMotionElements", async () =>
        {
            await RequireUser();
            var input = VideoStudioJson.Read<BrandKitIdModel>(obj) ?? new BrandKitIdModel();
            var brandKitId = await RequireBrandKitId(input.BrandKitId);

            var rows = await Query("HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS", new List<DatabaseQuerySearchItem> { Eq("BrandKit", brandKitId) });
            // Elements are listed newest first, ordered by CreatedOn.
            var elements = rows
                .OrderByDescending(row => Date(row, "CreatedOn"))
                .Select(MotionView)
                .ToList();
            return SuccessCodes.Get().VideoStudioApp().MOTION_ELEMENTS_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                ["MotionElements"] = elements,
                ["CanManage"] = await IsProjectManager()
            });
        });
}
