namespace Elvoro.VisualCore.Guidance;

/// <summary>
/// Source formats a manuscript can be imported from.
/// </summary>
public enum ManuscriptImportFormat
{
    /// <summary>A Word (.docx) document.</summary>
    Word,
    Markdown,
    Scrivener
}
