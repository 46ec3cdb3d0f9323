namespace Elvoro.AppDomain.Import;

using Elvoro.Core.Text;

/// <summary>
/// Import adapter that turns Markdown text into scenes and skips fragments
/// whose text is blank.
/// </summary>
public static class MarkdownManuscriptReader
{
    /// <summary>
    /// Reads a Markdown file, mapping I/O failures to a Markdown import exception.
    /// The file name without extension is the fallback title of the opening scene.
    /// </summary>
    public static ManuscriptImportReadResult ReadFile(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The name with its extension is used only to identify the file in read errors.
        string sourceName = System.IO.Path.GetFileName(filePath);
        string fallbackTitle = System.IO.Path.GetFileNameWithoutExtension(filePath);
        // A path such as ".md" has an empty stem, which would leave the opening scene with no
        // fallback title.
        if (string.IsNullOrWhiteSpace(fallbackTitle))
        {
            throw new MarkdownImportException(
                "Markdown file has no file name to title its opening scene with.");
        }

        string markdown;
        try
        {
            markdown = System.IO.File.ReadAllText(filePath);
        }
        catch (Exception exception) when (
            exception is System.IO.IOException
                or UnauthorizedAccessException
                or NotSupportedException
                or ArgumentException)
        {
            throw new MarkdownImportException(
                "Markdown file cannot be read.",
                string.Empty,
                sourceName);
        }

        return ManuscriptImportReadResult.Complete(Read(markdown, fallbackTitle));
    }

    /// <summary>
    /// Converts Markdown into imported scenes. Fragments whose text is blank
    /// after conversion are skipped.
    /// </summary>
    public static IReadOnlyList<ManuscriptImportScene> Read(string markdown, string fallbackTitle)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackTitle);
        // Blank fragments are removed here, so the list may be empty even when the markdown is
        // not. The factory rejects an empty list.
        return MarkdownManuscriptImporter.Import(markdown, fallbackTitle)
            .Where(fragment => !string.IsNullOrWhiteSpace(fragment.Text))
            .Select(fragment => new ManuscriptImportScene(
                fragment.Title, fragment.Text, fragment.Runs, string.Empty, string.Empty))
            .ToList();
    }
}
