using Avalonia.Platform.Storage;

namespace Elvoro.AvaloniaUI.Support;

/// <summary>
/// Shared file-picker filters; patterns are matched by extension, and the intake still checks the
/// content.
/// </summary>
public static class PickerFileTypes
{
    /// <summary>
    /// Raster formats only, with no svg.
    /// </summary>
    public static readonly FilePickerFileType Images = new("Images")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"]
    };

    // The bookshelf's default: every admitted format (svg first — the intake keeps vectors vector instead of
    // rasterizing them).
    public static readonly FilePickerFileType IconsAndImages = new("Icons & images")
    {
        Patterns = ["*.svg", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"]
    };

    // The story-draft importer groups word-processor drafts and readable manuscripts into one chooser.
    public static readonly FilePickerFileType ManuscriptDocuments = new("Manuscript documents")
    {
        Patterns = ["*.docx", "*.md", "*.markdown"]
    };

    /// <summary>
    /// Single-format filters for importers that accept only one kind of draft.
    /// </summary>
    public static readonly FilePickerFileType WordDocuments = new("Word documents")
    {
        Patterns = ["*.docx"]
    };

    public static readonly FilePickerFileType MarkdownDocuments = new("Markdown documents")
    {
        Patterns = ["*.md", "*.markdown"]
    };
}
