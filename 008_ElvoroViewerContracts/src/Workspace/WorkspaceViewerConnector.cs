namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// A directional connector from one Focus to another in the Workspace.
/// </summary>
public sealed record WorkspaceViewerConnector(
    Guid ConnectorId,
    Guid FromFocusId,
    Guid ToFocusId,
    int MergeIndex,
    int Index,
    int Count,
    string Reason,
    string FromAuthoredColor,
    string ToAuthoredColor,
    ViewerConsequence[] Consequences);
