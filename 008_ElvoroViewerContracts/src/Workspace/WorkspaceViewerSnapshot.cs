namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// State for the Workspace view: lanes, focuses, scenes, timestamps and connectors, with the
/// named Timelines. RootFocusId is null when the Workspace has no root Focus.
/// </summary>
public sealed record WorkspaceViewerSnapshot(
    Guid? RootFocusId,
    int TimelineEnd,
    WorkspaceViewerLane[] Lanes,
    WorkspaceViewerFocus[] Focuses,
    WorkspaceViewerScene[] Scenes,
    WorkspaceViewerTimestamp[] Timestamps,
    WorkspaceViewerConnector[] Connectors,
    ViewerTimelineEntry[] TimelineEntries,
    bool FocusHasMoreThanMaximumRoutes);
