/*
 * Turns a ManuscriptImportFormat into the fixed text an import sheet shows: its ordered rule list,
 * a notice of what is left out, and a noun for the source file. It also maps a file extension to a
 * format and builds a message for a count of skipped tables. RulesFor, NotIncludedNotice and
 * SourceNoun each switch over the same three formats and throw ArgumentOutOfRangeException for any
 * other value, so a new format needs an arm in all three. All data is static and read-only, so
 * calls can come in any order.
 */
namespace Elvoro.VisualCore.Guidance;

/// <summary>
/// What each source format's import promises, in order, for its import sheet.
/// </summary>
public static class ManuscriptImportRules
{
    /// <summary>
    /// Each arm returns a list built once by its property initializer, so every call for a format
    /// gets the same list instance.
    /// </summary>
    public static IReadOnlyList<string> RulesFor(ManuscriptImportFormat importFormat) => importFormat switch
    {
        ManuscriptImportFormat.Word => WordRules,
        ManuscriptImportFormat.Markdown => MarkdownRules,
        ManuscriptImportFormat.Scrivener => ScrivenerRules,
        _ => throw new ArgumentOutOfRangeException(nameof(importFormat), importFormat, "The manuscript import format is not described."),
    };

    /// <summary>What a format deliberately leaves out; the import sheet shows this where the rules are.</summary>
    public static string NotIncludedNotice(ManuscriptImportFormat importFormat) => importFormat switch
    {
        ManuscriptImportFormat.Word => "DOCX import does not include images, tables, headers or footers, footnotes, or comments.",
        ManuscriptImportFormat.Markdown => "Markdown import leaves unsupported constructs as plain text and does not include images.",
        ManuscriptImportFormat.Scrivener => "Scrivener import includes binder prose, basic formatting, synopsis, notes, and comments; attachments, images, and advanced project features are not included.",
        _ => throw new ArgumentOutOfRangeException(nameof(importFormat), importFormat, "The manuscript import format is not described."),
    };

    /// <summary>
    /// Covers the same three formats as RulesFor, and an unlisted value throws rather than falling
    /// back to a generic noun.
    /// </summary>
    public static string SourceNoun(ManuscriptImportFormat importFormat) => importFormat switch
    {
        ManuscriptImportFormat.Word => "Word document",
        ManuscriptImportFormat.Markdown => "Markdown file",
        ManuscriptImportFormat.Scrivener => "Scrivener document",
        _ => throw new ArgumentOutOfRangeException(nameof(importFormat), importFormat, "The manuscript import format is not described."),
    };

    /// <summary>The singular and plural notices are kept distinct so neither is constructed by concatenation.</summary>
    public static string SkippedTablesNotice(int skippedTableCount)
    {
        // Rejecting negatives first means the default arm below only ever sees counts of two or
        // more.
        ArgumentOutOfRangeException.ThrowIfNegative(skippedTableCount);

        // For example, 0 gives an empty string, 1 gives "1 table was skipped." and 3 gives "3
        // tables were skipped."
        return skippedTableCount switch
        {
            0 => string.Empty,
            1 => "1 table was skipped.",
            _ => $"{skippedTableCount} tables were skipped.",
        };
    }

    /// <summary>Null for a file type the importer does not handle, so the caller reports that rather than guessing a format.</summary>
    public static ManuscriptImportFormat? FromFileExtension(string fileExtension)
    {
        // A null extension throws here instead of being treated as an unknown type.
        ArgumentNullException.ThrowIfNull(fileExtension);

        // Lower-casing makes ".DOCX" and ".Md" match the same arms as ".docx" and ".md". The
        // leading dot is required, so "docx" without it returns null.
        return fileExtension.ToLowerInvariant() switch
        {
            ".docx" => ManuscriptImportFormat.Word,
            ".md" or ".markdown" => ManuscriptImportFormat.Markdown,
            ".scriv" => ManuscriptImportFormat.Scrivener,
            _ => null,
        };
    }

    /// <summary>One rule per line.</summary>
    public static IReadOnlyList<string> WordRules { get; } =
    [
        "Each Heading 1 starts a new scene. The heading text becomes the scene title.",
        "A paragraph containing only *** also starts a new scene.",
        "Text before the first heading becomes the first scene, titled after the file.",
        "Bold, italic, underline, strikethrough, Heading 2/3, lists, alignment, and line breaks are kept.",
        "Images, comments, footnotes, and headers/footers are not imported. Tables are skipped; the import reports how many.",
    ];

    public static IReadOnlyList<string> MarkdownRules { get; } =
    [
        "Each # heading (or a title underlined with ===) starts a new scene. The heading text becomes the scene title.",
        "A line containing only *** also starts a new scene, as does --- after a blank line.",
        "A --- directly under a line of text turns that line into a heading instead.",
        "Text before the first heading becomes the first scene, titled after the file.",
        "Bold, italic, strikethrough, <u>underline</u>, lists, and ##/### headings are kept.",
        "Everything else (links, images, quotes, tables) is kept as the literal text you typed.",
    ];

    /// <summary>
    /// Like WordRules and MarkdownRules, this is a get-only property whose list is built once.
    /// </summary>
    public static IReadOnlyList<string> ScrivenerRules { get; } =
    [
        "The binder is imported top to bottom in its own order. The Trash is excluded.",
        "Binder folders become Library folders.",
        "Each document's text and formatting, including Scrivener heading levels, become a scene.",
        "The synopsis becomes the scene summary; document notes become scene notes.",
        "Inspector comments and footnotes become comments anchored to the same text.",
        "Images, attachments, labels, statuses, keywords, and snapshots are not imported.",
    ];

    /// <summary>The one line the dialog tells the learner before they confirm an import, whichever format was chosen.</summary>
    public static string Destination { get; } = "Scenes are added in source order to the Workspace and to Library ▸ Scenes. Plan beats start empty.";
}
