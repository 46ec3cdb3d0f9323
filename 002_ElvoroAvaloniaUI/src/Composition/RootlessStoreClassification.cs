namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Why a file has no containing project folder.
/// </summary>
internal enum RootlessStoreClassification
{
    /// <summary>Outside every project on the recent list: a throwaway draft with nowhere to save back to.</summary>
    Unfiled,

    /// <summary>Under a project's <c>Recovered</c> folder — a crash or power-loss salvage in progress.</summary>
    Recovered
}
