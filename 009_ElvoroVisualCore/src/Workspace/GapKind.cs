namespace Elvoro.VisualCore.Workspace;

/// <summary>
/// What widens a workspace gap: the default break every 16 indexes, a scene, or reason cards.
/// </summary>
public enum GapKind
{
    SpaceBreak,
    SceneBreak,
    ReasonCard
}
