/*
 * Names the workspace search targets and toolbar actions; neither enum has a None member, so their
 * defaults are Timestamp and CompactLanes.
 */
namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

public enum WorkspaceSearchTargetKind
{
    Timestamp,
    Focus,
    Scene,
    Connection
}

public enum WorkspaceToolbarAction
{
    CompactLanes,
    MergeSelectedFocuses,
    SetSceneTheme,
    RecolorSelection,
    AddCustomColor
}
