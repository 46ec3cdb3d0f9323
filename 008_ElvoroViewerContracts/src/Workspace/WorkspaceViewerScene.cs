namespace Elvoro.Viewer.Contracts.Workspace;

/// <summary>
/// A scene placed inside its owning Focus; Start and Length are measured within that Focus.
/// </summary>
public sealed record WorkspaceViewerScene(
    Guid WorkspaceSceneId,
    Guid SceneId,
    Guid OwnerFocusId,
    WorkspaceViewerArea Area,
    int Start,
    int Length,
    string? AuthoredBodyColor,
    bool OnScreen);
