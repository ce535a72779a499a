/*
 * Request shapes for glossaries and their terms. They cover ids, glossary header fields, a term
 * with per-language pronunciations and translations, a batch of terms under one glossary id, and
 * text plus a voice for previewing. Every member is nullable, so a field left out of the request
 * reads as null.
 */
namespace Dorravel.Workspace.App.VideoStudio.Models;

public class GlossaryIdModel
{
    public string? GlossaryId { get; set; }
}

public class GlossaryTermIdModel
{
    public string? Id { get; set; }
}

public class SaveGlossaryModel
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public class PronunciationInput
{
    public string? Language { get; set; }
    public string? Spoken { get; set; }
    public string? Sample { get; set; }
}

public class TranslationInput
{
    public string? Language { get; set; }
    public string? Text { get; set; }
}

public class SaveGlossaryTermModel
{
    public string? GlossaryId { get; set; }
    public string? Id { get; set; }
    public string? Term { get; set; }
    /// <summary>
    /// Nullable, so an omitted flag stays distinguishable from an explicit false.
    /// </summary>
    public bool? DoNotTranslate { get; set; }
    public List<PronunciationInput>? Pronunciations { get; set; }
    public List<TranslationInput>? Translations { get; set; }
}

public class ImportGlossaryTermsModel
{
    public string? GlossaryId { get; set; }
    /// <summary>
    /// Each entry reuses the single-term shape, including its own GlossaryId.
    /// </summary>
    public List<SaveGlossaryTermModel>? Terms { get; set; }
}

public class PreviewPronunciationModel
{
    public string? GlossaryId { get; set; }
    public string? Text { get; set; }
    public string? Voice { get; set; }
}
