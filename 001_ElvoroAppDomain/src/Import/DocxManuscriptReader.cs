using System.IO;
using System.Text;
using Elvoro.AppDomain.Export.Docx;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Import;

/// <summary>
/// Splits a writer's Word manuscript into scenes at heading paragraphs and at
/// scene separator paragraphs; heading text becomes the scene title. Reads the
/// WordprocessingML through <see cref="DocxFragmentReader" />; tables are not
/// imported, and the result carries their SkippedTableCount for the caller to
/// announce.
/// </summary>
public static class DocxManuscriptReader
{
    // A paragraph holding only this marker closes the current scene. Headings
    // remain a second, explicitly styled boundary.
    private const string SceneSeparator = "***";

    /// <summary>
    /// Reads a document from disk, titling an unheaded opening scene after the
    /// file name and surfacing a failure with its path for the caller's
    /// announcement.
    /// </summary>
    public static ManuscriptImportReadResult ReadFile(string filePath)
    {
        // Only the file name part of the path goes into a failure, so announcements name the file
        // and not the full directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        string sourcePath = Path.GetFileName(filePath);
        string fallbackTitle = Path.GetFileNameWithoutExtension(filePath);
        // A path such as "dir/.docx" or one ending in a separator leaves no name. The opening
        // scene and every numbered fallback title depend on this name.
        if (string.IsNullOrWhiteSpace(fallbackTitle))
        {
            throw new DocxImportException("Word document has no file name to title its opening scene with.");
        }

        // Failures from opening the stream and from parsing both pass through the catches below.
        // Each one comes out as a DocxImportException that carries this file's name.
        try
        {
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Read(stream, fallbackTitle);
        }
        catch (DocxImportException failure) when (failure.SourcePath is null)
        {
            // Parse failures from Read carry no path, so they are raised again with the same
            // message plus the file name. The title is empty because that constructor rejects
            // null. A failure that already has a path skips this filter and passes through
            // unchanged.
            throw new DocxImportException(failure.Message, string.Empty, sourcePath);
        }
        catch (Exception failure) when (failure is IOException
            or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // Open failures (missing file, access denied, bad path syntax) become one generic
            // message. The underlying exception is not attached.
            throw new DocxImportException("Word document cannot be opened.", string.Empty, sourcePath);
        }
    }

    public static ManuscriptImportReadResult Read(Stream docxStream, string fallbackTitle)
    {
        ArgumentNullException.ThrowIfNull(docxStream);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackTitle);

        // A null body means the stream is not a readable .docx package. The caller gets an import
        // failure, not a null result.
        DocxReadBody body = DocxFragmentReader.ReadBody(docxStream)
            ?? throw new DocxImportException("Word document is not a readable .docx package.");

        if (body.Paragraphs.Count == 0)
        {
            return ManuscriptImportReadResult.Complete(Array.Empty<ManuscriptImportScene>());
        }

        // The boundary pass already trims each scene. The trim and whitespace checks below still
        // drop any scene whose joined text ends up blank.
        IReadOnlyList<SourceScene> sourceScenes = SplitAtBoundaries(body.Paragraphs, fallbackTitle);
        List<ManuscriptImportScene> scenes = new();
        foreach (SourceScene source in sourceScenes)
        {
            IReadOnlyList<DocxReadParagraph> paragraphs = TrimBlankParagraphs(source.Paragraphs);
            if (paragraphs.Count == 0)
            {
                continue;
            }

            (string text, IReadOnlyList<FormatRun> runs) = JoinParagraphs(paragraphs);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Runs are normalized against the joined text, so their offsets refer to the
            // newline-joined scene text.
            scenes.Add(new ManuscriptImportScene(source.Title, text, FormatRangeMath.Normalize(runs, text)));
        }

        return new ManuscriptImportReadResult(scenes, body.SkippedTableCount);
    }

    private static bool IsSceneSeparator(DocxReadParagraph paragraph) =>
        paragraph.Text.Trim() == SceneSeparator;

    // A real heading replaces the pending fallback title and starts a scene;
    // a separator closes the current scene and names the next one after the
    // imported file, numbered from the second scene on.
    private static IReadOnlyList<SourceScene> SplitAtBoundaries(
        IReadOnlyList<DocxReadParagraph> paragraphs,
        string fallbackTitle)
    {
        List<SourceScene> scenes = new();
        string title = fallbackTitle;
        List<DocxReadParagraph> current = new();

        foreach (DocxReadParagraph paragraph in paragraphs)
        {
            // The heading paragraph is a boundary only. Its text becomes the title and is never
            // part of the scene body.
            if (paragraph.HeadingKind is not null)
            {
                AddScene(scenes, title, current);
                // A blank heading is numbered by how many scenes are kept so far. With fallback
                // "Draft" and two scenes already added, the title is "Draft 3". With none added,
                // it is plain "Draft".
                title = string.IsNullOrWhiteSpace(paragraph.Text)
                    ? NumberedFallbackTitle(fallbackTitle, scenes.Count)
                    : paragraph.Text.Trim();
                current = new List<DocxReadParagraph>();
            }
            else if (IsSceneSeparator(paragraph))
            {
                // A separator before any content adds nothing, so the next scene keeps the
                // unnumbered fallback title.
                AddScene(scenes, title, current);
                title = NumberedFallbackTitle(fallbackTitle, scenes.Count);
                current = new List<DocxReadParagraph>();
            }
            else
            {
                current.Add(paragraph);
            }
        }

        // Flushes the trailing scene. Without this, text after the last boundary would be lost.
        AddScene(scenes, title, current);
        return scenes;
    }

    private static void AddScene(
        List<SourceScene> scenes,
        string title,
        IReadOnlyList<DocxReadParagraph> paragraphs)
    {
        // A scene that is empty or all blank is dropped along with its title. With two headings in
        // a row, only the second one names the text that follows.
        IReadOnlyList<DocxReadParagraph> trimmed = TrimBlankParagraphs(paragraphs);
        if (trimmed.Count > 0)
        {
            scenes.Add(new SourceScene(title, trimmed));
        }
    }

    private static string NumberedFallbackTitle(string fallbackTitle, int zeroBasedIndex) =>
        zeroBasedIndex == 0 ? fallbackTitle : $"{fallbackTitle} {zeroBasedIndex + 1}";

    private static IReadOnlyList<DocxReadParagraph> TrimBlankParagraphs(
        IReadOnlyList<DocxReadParagraph> paragraphs)
    {
        int start = 0;
        while (start < paragraphs.Count && string.IsNullOrWhiteSpace(paragraphs[start].Text))
        {
            start++;
        }

        // The end scan stops at start, so an all-blank list gives an empty result and never
        // overlaps.
        int end = paragraphs.Count;
        while (end > start && string.IsNullOrWhiteSpace(paragraphs[end - 1].Text))
        {
            end--;
        }

        return paragraphs.Skip(start).Take(end - start).ToList();
    }

    // Paragraphs are joined with newlines; each paragraph's runs are shifted
    // to the paragraph's offset in the joined text.
    private static (string Text, IReadOnlyList<FormatRun> Runs) JoinParagraphs(
        IReadOnlyList<DocxReadParagraph> paragraphs)
    {
        StringBuilder builder = new();
        List<FormatRun> runs = new();

        for (int i = 0; i < paragraphs.Count; i++)
        {
            if (i > 0)
            {
                builder.Append('\n');
            }

            DocxReadParagraph paragraph = paragraphs[i];
            // The offset is taken after the '\n' is appended. With paragraphs "Ab" and "Cde", the
            // runs of "Cde" shift by 3.
            int start = builder.Length;
            builder.Append(paragraph.Text);
            runs.AddRange(paragraph.Runs.Select(run => run with { Start = run.Start + start }));
        }

        return (builder.ToString(), runs);
    }

    private sealed record SourceScene(string Title, IReadOnlyList<DocxReadParagraph> Paragraphs);
}
