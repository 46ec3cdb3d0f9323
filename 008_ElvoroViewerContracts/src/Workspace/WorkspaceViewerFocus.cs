namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// A Focus placed on a lane of one of the Workspace Areas. ForkSourceId is set only on a Story
/// choice Focus; AuthoredBodyColor is null when the colour is not published.
/// </summary>
public sealed record WorkspaceViewerFocus(
    Guid FocusId,
    WorkspaceViewerArea Area,
    int LaneIndex,
    int Start,
    int Length,
    bool IsChoice,
    Guid? ForkSourceId,
    string Concept,
    string? AuthoredBodyColor);
