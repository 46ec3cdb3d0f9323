namespace Elvoro.AppDomain.Import;

/// <summary>
/// Where an imported manuscript becomes new work.
/// </summary>
public enum ManuscriptImportDestination
{
    /// <summary>
    /// The manuscript becomes visible workspace scenes (V1: a new top-level lane).
    /// </summary>
    WorkspaceScenes = 0,

    /// <summary>
    /// The manuscript becomes one background note per chapter, with the body as drafts.
    /// </summary>
    Notes = 1
}
