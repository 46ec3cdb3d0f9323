/*
 * Describes what a hit-test on the workspace canvas found, as a value that carries a kind along
 * with the target item and its handle details, plus a record that describes a placement preview.
 * Each factory sets only the fields that belong to its kind. Callers therefore branch on Kind and
 * read just those fields, while Item gives the hit's grid item whatever the kind.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    // ---- the hit-test result -----

    internal readonly partial record struct WorkspaceHit : IEquatable<WorkspaceHit>
    {
        /// <summary>
        /// Sets no item, so Item returns null for it.
        /// </summary>
        public static readonly WorkspaceHit Empty = new() { Kind = WorkspaceHitKind.Empty };
        
        /// <summary>
        /// Resize-handle hits are always marked exact.
        /// </summary>
        public static WorkspaceHit ForSceneResize(WorkspaceScene scene, SceneResizeHandle handle) =>
            new() { Kind = WorkspaceHitKind.SceneResizeHandle, Scene = scene, SceneHandle = handle, IsExact = true };

        public static WorkspaceHit ForTimestampResize(Timestamp timestamp, bool isLeftEdge) =>
            new() { Kind = WorkspaceHitKind.TimestampResizeHandle, Timestamp = timestamp, IsLeftEdge = isLeftEdge, IsExact = true };

        public static WorkspaceHit ForBackgroundFocusResize(Focus focus, bool isLeftEdge) =>
            new() { Kind = WorkspaceHitKind.BackgroundFocusResizeHandle, Focus = focus, IsLeftEdge = isLeftEdge, IsExact = true };

        /// <summary>
        /// Scene, focus and timestamp hits take IsExact from the caller, unlike resize and
        /// connection hits, which are always exact.
        /// </summary>
        public static WorkspaceHit ForScene(WorkspaceScene scene, bool isExact) =>
            new() { Kind = WorkspaceHitKind.Scene, Scene = scene, IsExact = isExact };

        public static WorkspaceHit ForFocus(Focus focus, bool isExact) =>
            new() { Kind = WorkspaceHitKind.Focus, Focus = focus, IsExact = isExact };

        public static WorkspaceHit ForTimestamp(Timestamp timestamp, WorkspaceTimestampArea area, bool isExact) =>
            new() { Kind = WorkspaceHitKind.Timestamp, Timestamp = timestamp, TimestampArea = area, IsExact = isExact };

        /// <summary>
        /// A connection hit carries only the id, so Item is null for it.
        /// </summary>
        public static WorkspaceHit ForConnection(FocusConnectId connectionId) =>
            new() { Kind = WorkspaceHitKind.Connection, ConnectionId = connectionId, IsExact = true };

        /// <summary>
        /// Handle and body hits map to the same item: a hit from ForSceneResize and one from
        /// ForScene both yield the scene.
        /// </summary>
        public GridIdentity? Item => Kind switch
        {
            WorkspaceHitKind.SceneResizeHandle or WorkspaceHitKind.Scene => Scene,
            WorkspaceHitKind.BackgroundFocusResizeHandle or WorkspaceHitKind.Focus => Focus,
            WorkspaceHitKind.TimestampResizeHandle or WorkspaceHitKind.Timestamp => Timestamp,
            _ => null
        };
       
        public WorkspaceTimestampArea TimestampArea { get; private init; }
        public SceneResizeHandle SceneHandle { get; private init; }
        /// <summary>
        /// Only the timestamp and background-focus resize factories set this; every other kind
        /// leaves it false.
        /// </summary>
        public bool IsLeftEdge { get; private init; }
        public FocusConnectId? ConnectionId { get; private init; }
    }

    /// <summary>
    /// AsInsertion and AsFill default to false when omitted.
    /// </summary>
    private sealed record PlacementPreview(
        WorkspacePlacementTool Tool,
        Rect AnchorRect,
        bool IsValid,
        string? Reason,
        int Index,
        bool AsInsertion = false,
        bool AsFill = false);
}
