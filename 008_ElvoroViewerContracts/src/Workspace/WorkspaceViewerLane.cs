namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// One lane of an Area; Index restarts at 0 in each Area.
/// </summary>
public sealed record WorkspaceViewerLane(WorkspaceViewerArea Area, int Index, int Length);
