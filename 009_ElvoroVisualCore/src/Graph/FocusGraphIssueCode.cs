namespace Elvoro.VisualCore.Graph;

/// <summary>
/// What a rooted Focus graph validation issue is about.
/// </summary>
public enum FocusGraphIssueCode
{
    FocusCannotReachValidTerminal,
    FocusNotReachableFromRoot,
    TerminalDoesNotEndAtTimelineEnd,
    /// <summary>The graph has foci but names no root.</summary>
    MissingRoot,
    /// <summary>The named root is not among the graph's foci.</summary>
    UnknownRoot,
    ChoiceRoot,
    DuplicateFocusId,
    InvalidFocusLength,
    FocusStartsBeforeRoot,
    FocusEndsAfterTimelineEnd,
    UnknownConnectionSource,
    UnknownConnectionTarget,
    SelfConnection,
    /// <summary>A connection's merge offset lies outside its target Focus's length.</summary>
    MergePointOutsideTargetFocus
}
