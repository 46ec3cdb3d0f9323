namespace Elvoro.AppDomain.BetaReading;

/// <summary>How a beta cycle's sheet decomposes the story into units for comments/questions.</summary>
public enum BetaFeedbackSheetUnitKind
{
    /// <summary>Every scene is its own unit — no folder grouping.</summary>
    EveryScene,

    /// <summary>
    /// One unit per folder at a chosen story-tree depth.
    /// </summary>
    FoldersAtDepth,

    /// <summary>
    /// One unit per folder at every level of the story tree.
    /// </summary>
    EveryFolder,
}
