/*
 * Builds hit-test profiles. The default profile maps scenes to their body, focuses to a header
 * strip 48 high and timestamps to a header 71 high, and it excludes lanes. The drop-target profile
 * uses the full visual for scenes, focuses and lanes, and it excludes timestamps.
 */
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Rendering;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public static class WorkspaceHitboxes
{
    public static HitTestProfile Default() =>
        new HitTestProfile()
            .Set<WorkspaceScene>(static (scene, visual) => BodyOf(visual, scene))
            .Set<Focus>(static (_, visual) => HeaderOf(visual))
            .Set<Timestamp>(static (_, visual) => TimestampHeaderOf(visual))
            .Exclude<Lane>();

    public static HitTestProfile DropTargets() =>
        new HitTestProfile()
            .Set<WorkspaceScene>(static (_, visual) => visual)
            .Set<Focus>(static (_, visual) => visual)
            .Set<Lane>(static (_, visual) => visual)
            .Exclude<Timestamp>();

    public static Rect HeaderOf(Rect focus) => new(focus.Left, focus.Top, focus.Right, focus.Top + 48);

    /// <summary>
    /// The bottom edge is Top + 72 - 1, so a Top of 100 gives a Bottom of 171.
    /// </summary>
    public static Rect TimestampHeaderOf(Rect timestamp) => new(timestamp.Left, timestamp.Top, timestamp.Right, timestamp.Top + 72 - 1);

    public static Rect BodyOf(Rect footprint, WorkspaceScene scene) =>
        WorkspaceGeometry.SceneBodyOf(footprint,
            scene.SpaceInset, scene.Length, 16, 16, 44);
}
