using Avalonia.Input;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.Core.Ids;
using Elvoro.Rendering;
using Elvoro.VisualCore.Geometry;
using IoPath = System.IO.Path;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

/// <summary>
/// Presentation layer for a Story's culture-scoped WorkspaceScene. It owns scene-local pointer
/// and keyboard interaction: selecting Focuses through presentation hit testing, moving a
/// selected scene capsule, editing dialogue text, and connecting Focuses on the scene plane.
/// </summary>
public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>The Focus and merge index a connect would land on, with its validity and the
    /// reason line for the rejected case.</summary>
    private sealed partial record ConnectionTarget(Focus Focus, int MergeIndex, bool IsValid, string Reason);

    /// <summary>A connection lane's advisory when hovering a device's source lane: click begins
    /// a connect at this device's current end, with its validity and a reason line for the
    /// rejected case.</summary>
    private sealed record SourceEndpointPreview(
        int EndIndex, Rect Bounds, bool IsValid, string? Reason);

    /// <summary>An in-flight connect: the Focus and merge index it begins at.</summary>
    private sealed record ConnectionCandidate(Focus Focus, int MergeIndex);
    /// <summary>One connection's handle at a resolved centre.</summary>
    internal readonly record struct ConnectionHandleHit(
        FocusConnect Connection, ConnectionHandleKind Kind, Avalonia.Point Centre);

    /// <summary>What a cursor position over the workspace lands on.</summary>
    internal readonly partial record struct WorkspaceHit
    {
        /// <summary>
        /// The init accessors are private, so a hit can only be built inside this type and never
        /// altered afterwards.
        /// </summary>
        public WorkspaceHitKind Kind { get; private init; }

        /// <summary>
        /// Set apart from Kind so a near or fallback match can be told from a direct hit on the
        /// same kind of target.
        /// </summary>
        public bool IsExact { get; private init; }

        /// <summary>
        /// Scene, Focus and Timestamp are nullable; each is filled only for the hit kinds that
        /// carry it, so check Kind before reading them.
        /// </summary>
        public WorkspaceScene? Scene { get; private init; }

        public Focus? Focus { get; private init; }

        public Timestamp? Timestamp { get; private init; }
    }

    /// <summary>
    /// The advisory shown while a library drag hangs over the scene: where the dragged device
    /// would land.
    /// </summary>
    private abstract record SceneDropCue
    {
        /// <summary>
        /// The private constructor closes the hierarchy: only the nested records can derive, so a
        /// switch over Move, Swap, Shift and None covers every cue.
        /// </summary>
        private SceneDropCue()
        {
        }

        /// <summary>Full-height spine at the centre column: the device inserts mid-departure
        /// with no connection attached anywhere near it.</summary>
        internal sealed record Move : SceneDropCue
        {
            /// <summary>
            /// Move carries no data, so one shared instance serves every drop; record equality
            /// still holds for any other instance.
            /// </summary>
            internal static readonly Move Instance = new();
        }

        /// <summary>Spine centred on the device being displaced (never connected).</summary>
        internal sealed record Swap : SceneDropCue
        {
            /// <summary>
            /// Shared for the same reason as Move: the cue has no payload.
            /// </summary>
            internal static readonly Swap Instance = new();
        }

        /// <summary>Whole departure translated so the drop pair stays vertically aligned,
        /// shifted left of the existing departure when it reads centred.</summary>
        internal sealed record Shift(double SeamWorldX) : SceneDropCue;

        /// <summary>Hovering no valid landing.</summary>
        internal sealed record None : SceneDropCue
        {
            /// <summary>
            /// Shared so that clearing the cue reuses one value instead of allocating on each
            /// pointer move.
            /// </summary>
            internal static readonly None Instance = new();
        }
    }
}
