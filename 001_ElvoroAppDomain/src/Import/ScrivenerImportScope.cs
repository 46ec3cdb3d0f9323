namespace Elvoro.AppDomain.Import;

/// <summary>
/// How much of a Scrivener project to bring in.
/// </summary>
public enum ScrivenerImportScope
{
    /// <summary>The whole Draft folder: documents, their Notes, and the Research folder.</summary>
    All = 0,

    /// <summary>Just the Draft folder (and its own Notes). No Research.</summary>
    Manuscript = 1
}
