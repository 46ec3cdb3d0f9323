using Elvoro.VisualCore.Guidance;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Import;

/// <summary>
/// A public import failure keeps its raw message and can also carry the
/// document title and source path, so an announcement built from the exception
/// stays specific to the file that failed.
/// </summary>
public abstract class ManuscriptImportException : Exception
{
    /// <summary>
    /// With this constructor, DocumentTitle and SourcePath stay null. ReadFile tests SourcePath for
    /// null to decide whether to attach the file name.
    /// </summary>
    protected ManuscriptImportException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// This constructor requires a non-blank source path but allows an empty title. That lets a
    /// reader that knows only the file report a failure.
    /// </summary>
    protected ManuscriptImportException(string message, string documentTitle, string sourcePath)
        : base(message)
    {
        ArgumentNullException.ThrowIfNull(documentTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        DocumentTitle = documentTitle;
        SourcePath = sourcePath;
    }

    /// <summary>
    /// The document title the failure concerns, or null when it carries none.
    /// </summary>
    public string DocumentTitle { get; }

    /// <summary>
    /// The file name of the source document, or null when it carries none.
    /// </summary>
    public string SourcePath { get; }

    /// <summary>
    /// Each subclass fixes the format, so one catch on the base type can still tell which reader
    /// failed.
    /// </summary>
    public abstract ManuscriptImportFormat Format { get; }
}

public sealed class DocxImportException : ManuscriptImportException
{
    public DocxImportException(string message)
        : base(message)
    {
    }

    public DocxImportException(string message, string documentTitle, string sourcePath)
        : base(message, documentTitle, sourcePath)
    {
    }

    public override ManuscriptImportFormat Format => ManuscriptImportFormat.Word;
}

public sealed class MarkdownImportException : ManuscriptImportException
{
    public MarkdownImportException(string message)
        : base(message)
    {
    }

    public MarkdownImportException(string message, string documentTitle, string sourcePath)
        : base(message, documentTitle, sourcePath)
    {
    }

    public override ManuscriptImportFormat Format => ManuscriptImportFormat.Markdown;
}

public sealed class ScrivenerImportException : ManuscriptImportException
{
    public ScrivenerImportException(string message)
        : base(message)
    {
    }

    public ScrivenerImportException(string message, string documentTitle, string sourcePath)
        : base(message, documentTitle, sourcePath)
    {
    }

    public override ManuscriptImportFormat Format => ManuscriptImportFormat.Scrivener;
}

/// <summary>
/// One scene as a reader found it, with no library placement or identity yet.
/// The library folder path and comments start empty.
/// </summary>
public sealed record ManuscriptImportScene(
    string Title,
    string Text,
    IReadOnlyList<FormatRun> FormatRuns,
    string Summary = "",
    string Notes = "")
{
    /// <summary>
    /// Readers that have no folder structure leave this empty. Setting it is optional through init.
    /// </summary>
    public IReadOnlyList<ManuscriptImportFolder> LibraryFolderPath { get; init; } =
        Array.Empty<ManuscriptImportFolder>();

    /// <summary>
    /// Comments default to none. Each comment's Start and Length index into this scene's Text.
    /// </summary>
    public IReadOnlyList<ManuscriptImportComment> Comments { get; init; } =
        Array.Empty<ManuscriptImportComment>();
}

/// <summary>
/// A comment on an imported scene, with the range of scene text it covers.
/// </summary>
public sealed record ManuscriptImportComment(
    string Body,
    string Author,
    DateTime? CreatedAt,
    int Start,
    int Length);

// One folder on an imported scene's library path, identified by its source
// identifier.
public sealed record ManuscriptImportFolder(Guid SourceIdentifier, string Title);
