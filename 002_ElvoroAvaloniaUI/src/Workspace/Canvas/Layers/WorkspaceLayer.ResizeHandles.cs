/*
 * Hit-tests and draws the resize affordances of this workspace canvas layer, and runs the
 * drag-to-select contour over a timestamp track. Scene side edges and background Focus header
 * edges are found by querying the shared quad tree into the reusable hit-test buffer, then kept
 * only if they are large enough on screen and a one-step resize would pass the validator. Handle
 * drawing reuses a brush and pen cached against the current hover style. Timestamp selection is
 * armed on the drag helper, whose callbacks keep the press and current world points in fields;
 * those points drive both the drawn contour and the ids reported on commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Items;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.Core;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AvaloniaUI.Workspace;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// Nearest scene whose full-height side borders sit under the cursor.
    /// Handles are not drawn here — <see cref="DrawSceneResizeHandles(DrawingContext, double, double, double)"/> is the only renderer.
    /// </summary>
    private (WorkspaceScene Scene, SceneResizeHandle Handle)? FindNearestSceneResizeHandle(
        double worldX,
        double worldY,
        double margin)
    {
        if (CanvasVm is null)
            return null;

        double scale = CanvasVm.Scale;
        // Values are rounded to whole world pixels for the integer quad-tree query. For example,
        // worldX 10.4 with margin 3.2 gives pixelX 10 and expansion 4, so the query spans x 6 to
        // 14. Near the origin the lower bound is clamped to 0.
        int expansion = (int)Math.Ceiling(margin);
        int pixelX = (int)Math.Round(worldX);
        int pixelY = (int)Math.Round(worldY);
        if (pixelX < 0 || pixelY < 0)
            return null;

        var queryRect = new Rect(
            Math.Max(0, pixelX - expansion),
            Math.Max(0, pixelY - expansion),
            pixelX + expansion,
            pixelY + expansion);

        (WorkspaceScene scene, SceneResizeHandle handle)? best = null;
        long bestArea = long.MaxValue;

        // The query refills the shared buffer, so the loop must finish before anything else
        // queries into it.
        _quadTree.Query(queryRect, _hitTestBuffer);
        foreach (var item in _hitTestBuffer)
        {
            if (item is not WorkspaceScene scene)
                continue;

            // The check uses the scene body, not its full bounds. Bodies shorter than 48 screen
            // pixels never offer a handle.
            Rect body = WorkspaceHitboxes.BodyOf(VisualBoundsOf(scene), scene);
            if (!SceneResizeHandlesFitOnScreen(body, scale))
                continue;

            SceneResizeHandle handle = SceneResizeHandleFor(body, pixelX, pixelY, expansion);
            if (handle == SceneResizeHandle.None)
                continue;
            if (!CanResizeSceneFromHandle(scene, handle))
                continue;

            // The smallest body wins, so a 100×60 body (area 6000) beats an overlapping 200×60
            // one. The product is taken in long to keep large bodies from overflowing.
            long area = (long)body.Width * body.Height;
            if (area < bestArea)
            {
                bestArea = area;
                best = (scene, handle);
            }
        }
        return best;
    }

    /// <summary>
    /// Background Focus header edge under the cursor — same mechanic as scene handles,
    /// offered only where the resize would be legal.
    /// </summary>
    private (Focus Focus, bool IsLeftEdge)? HitTestBackgroundFocusResizeHandle(
        double worldX,
        double worldY,
        double extraMarginWorld = 0)
    {
        // No edge is offered while idle affordances are suppressed or while a background Focus
        // resize is already in progress.
        if (CanvasVm is null || Workspace is null ||
            IdleResizeAffordancesSuppressed() ||
            _backgroundFocusResizeTarget is not null)
            return null;

        // The hit margin is about 8 screen pixels, but never less than 2 world units, plus any
        // extra world margin. At scale 0.5 it is 16; at scale 8 it falls back to 2.
        int expansion = (int)Math.Ceiling(Math.Max(
            2,
            8 / CanvasVm.Scale) + extraMarginWorld);

        int pixelX = (int)Math.Round(worldX);
        int pixelY = (int)Math.Round(worldY);
        if (pixelX < 0 || pixelY < 0)
            return null;

        var queryRect = new Rect(
            Math.Max(0, pixelX - expansion),
            Math.Max(0, pixelY - expansion),
            pixelX + expansion,
            pixelY + expansion);

        _quadTree.Query(queryRect, _hitTestBuffer);
        foreach (var item in _hitTestBuffer)
        {
            if (item is not Focus focus ||
                Workspace.IsBackgroundFocus(focus.Id) != true)
                continue;

            Rect header = WorkspaceHitboxes.HeaderOf(VisualBoundsOf(focus));
            if (!HeaderResizeHandlesFitOnScreen(header, CanvasVm.Scale))
                continue;
            // The cursor must be within the expanded vertical band of the header and near one of
            // its two ends.
            if (pixelY < header.Top - expansion || pixelY > header.Bottom + expansion)
                continue;

            int distLeft = Math.Abs(pixelX - header.Left);
            int distRight = Math.Abs(pixelX - header.Right);
            if (distLeft > expansion && distRight > expansion)
                continue;

            // When both ends are equally close, as on a very narrow header, the left edge is
            // chosen.
            bool isLeftEdge = distLeft <= distRight;
            // Offer only a handle whose resize would be legal.
            if (!CanResizeBackgroundFocusAtCurrentExtent(focus, isLeftEdge))
                continue;
            // Returns the first qualifying Focus in buffer order; unlike scenes, no size ranking
            // is applied.
            return (focus, isLeftEdge);
        }
        return null;
    }

    /// <summary>
    /// Whether a background Focus can be resized from the given edge by one 16-cell step:
    /// shrinking that edge inward when no scene occupies the released cells, or growing it
    /// outward — each checked with the same validator the drag uses.
    /// </summary>
    private bool CanResizeBackgroundFocusAtCurrentExtent(Focus focus, bool isLeftEdge)
    {
        bool shrinkAvailable = false;
        // Shrinking is considered only when the Focus keeps at least 16 cells. A length of 48
        // gives shrinkLength 32; a length of 24 gives 8, so only growth is tested.
        int shrinkLength = focus.Length - 16;
        if (shrinkLength >= 16)
        {
            // Scene starts are compared against the Focus's own cells from 0. A left shrink is
            // blocked by any scene starting before cell 16, and a right shrink by any scene ending
            // past the new length.
            if (!(isLeftEdge
                    ? focus.Scenes.Items.Any(scene => scene.Start < 16)
                    : focus.Scenes.Items.Any(scene => scene.Start + scene.Length > shrinkLength)))
            {
                // If no validator is set, the result is treated as valid.
                shrinkAvailable = BackgroundFocusResizeValidator?.Invoke(
                        focus,
                        isLeftEdge ? focus.Start + 16 : focus.Start,
                        shrinkLength)?.IsValid ?? true;
            }
        }

        bool expansionAvailable = false;
        if (isLeftEdge)
        {
            int newStart = focus.Start - 16;
            // Growing leftward must not move the Focus start below 0. Growing rightward has no
            // local bound and relies only on the validator.
            if (newStart >= 0)
                expansionAvailable = BackgroundFocusResizeValidator?.Invoke(
                    focus, newStart,
                    focus.Length + 16)?.IsValid ?? true;
        }
        else
            expansionAvailable = BackgroundFocusResizeValidator?.Invoke(
                focus, focus.Start,
                focus.Length + 16)?.IsValid ?? true;

        // The non-short-circuit | means both results are always computed before being combined.
        return shrinkAvailable | expansionAvailable;
    }

    /// <summary>
    /// Rebuilds the immutable fill and pen only when they are missing or were built from a
    /// different HoverStyle. Otherwise every grip draw reuses the same pair.
    /// </summary>
    private (IBrush fill, IPen pen) ResizeHandleChrome()
    {
        if (_resizeHandleFillBrush is null || _resizeHandlePen is null
                || _resizeHandleStyleSource != HoverStyle)
        {
            _resizeHandleFillBrush = new ImmutableSolidColorBrush(HoverStyle.BorderFill);
            _resizeHandlePen = new ImmutablePen(
                new ImmutableSolidColorBrush(HoverStyle.BorderColor),
                HoverStyle.BorderWidth);
            _resizeHandleStyleSource = HoverStyle;
        }
        return (_resizeHandleFillBrush, _resizeHandlePen);
    }

    /// <summary>Background Focus whose Timestamp row shows end handles (hovered Focus first, else sole selection).</summary>
    private Focus? BackgroundFocusResizeDisplayTarget()
    {
        // A hovered background Focus takes precedence. Without one, handles show only when exactly
        // one Focus is selected and it is a background Focus.
        if (_hoveredItem is Focus hovered
            && Workspace?.IsBackgroundFocus(hovered.Id) == true)
            return hovered;

        if (Workspace is null || _selectedFocusIds.Count != 1)
            return null;

        var selected = Workspace.FindFocus(_selectedFocusIds.First());
        if (selected is null || Workspace.IsBackgroundFocus(selected.Id) != true)
            return null;

        return selected;
    }

    private void DrawBackgroundFocusResizeHandles(
        DrawingContext context,
        double offsetX,
        double offsetY,
        double scale)
    {
        // Nothing is drawn while a drag is active, so grips do not linger over a moving item.
        if (_palette is null || IdleResizeAffordancesSuppressed() || _drag.IsActive)
            return;

        Focus? backgroundFocus = BackgroundFocusResizeDisplayTarget();
        if (backgroundFocus is null)
            return;

        Rect header = WorkspaceHitboxes.HeaderOf(VisualBoundsOf(backgroundFocus));
        if (!HeaderResizeHandlesFitOnScreen(header, scale))
            return;

        // Both grips sit on the header's vertical centre line, at its left and right screen edges.
        Avalonia.Rect r = ScreenDraw.ToScreen(header, offsetX, offsetY, scale);
        var (fill, pen) = ResizeHandleChrome();
        double midY = r.Center.Y;
        DrawTimestampResizeGrip(context, r.Left, midY, fill, pen);
        DrawTimestampResizeGrip(context, r.Right, midY, fill, pen);
    }

    /// <summary>
    /// Reveals the edge handle of the nearest scene whose side border is under the cursor.
    /// </summary>
    private void DrawSceneResizeHandles(
        DrawingContext context,
        double offsetX,
        double offsetY,
        double scale)
    {
        if (_palette is null) return;

        (WorkspaceScene scene, SceneResizeHandle visibleSide)? reveal = FindNearestSceneResizeReveal();
        if (reveal is null) return;

        DrawSceneResizeHandles(context, reveal.Value.scene, reveal.Value.visibleSide,
            offsetX, offsetY, scale);
    }

    private void DrawSceneResizeHandles(
        DrawingContext context,
        WorkspaceScene scene,
        SceneResizeHandle visibleSide,
        double offsetX,
        double offsetY,
        double scale)
    {
        // The same BodyOf geometry used by the hit test positions the handles, so the drawn grips
        // line up with the hit area.
        Rect body = WorkspaceHitboxes.BodyOf(VisualBoundsOf(scene), scene);
        var r = ScreenDraw.ToScreen(body, offsetX, offsetY, scale);

        // The middle grip sits at the body's vertical midpoint.
        double midY = (r.Top + r.Bottom) / 2.0;
        var (fill, pen) = ResizeHandleChrome();
        // half is 4, so each corner square is 8 screen pixels wide, centred on the body's top or
        // bottom corner.
        const double half = 4;
        double edgeX = visibleSide == SceneResizeHandle.Left ? r.Left : r.Right;
        DrawSceneSideHandles(context, edgeX, r.Top, r.Bottom, midY, half, fill, pen);
    }

    /// <summary>Which body side, if any, is showing its resize handle (move-level
    /// twin of <see cref="FindNearestSceneResizeReveal"/> for one scene).</summary>
    internal SceneResizeHandle VisibleResizeHandleSide(WorkspaceScene scene, double scale)
    {
        (WorkspaceScene scene, SceneResizeHandle)? reveal = FindNearestSceneResizeReveal();
        // Returns the side only when the revealed scene is this same instance; any other scene
        // gets None.
        return reveal is { scene: var s } && s == scene ? reveal.Value.Item2 : SceneResizeHandle.None;
    }

    private bool SceneResizeHandlesSuppressed()
    {
        if (IdleResizeAffordancesSuppressed()) return true;
        // Handles are suppressed when more than one scene is selected, or while a scene resize or
        // scene drag is in progress.
        if (_selectedSceneIds.Count > 1) return true;
        if (_resizeScene is not null || _dragScenes.Count > 0) return true;
        // A recipe mirror still active at the current render tick also suppresses them.
        return _recipeMirror.HasActive(RenderClock.NowTicks);
    }

    private bool CanResizeSceneFromHandle(WorkspaceScene scene, SceneResizeHandle handle)
    {
        // Without a validator every detected edge counts as resizable. With one, a scene that has
        // no Focus gets none.
        if (SceneResizeValidator is null)
            return true;

        Focus? focus = Workspace?.GetSceneFocus(scene);
        if (focus is null)
            return false;

        // An edge is offered if moving it one cell either inward or outward would be valid. The
        // left edge shifts the start and changes the length by the opposite amount; the right edge
        // changes only the length.
        return handle switch
        {
            SceneResizeHandle.Left =>
                IsSceneResizeValid(scene, focus, scene.Start + 1, scene.Length - 1)
                || IsSceneResizeValid(scene, focus, scene.Start - 1, scene.Length + 1),
            SceneResizeHandle.Right =>
                IsSceneResizeValid(scene, focus, scene.Start, scene.Length - 1)
                || IsSceneResizeValid(scene, focus, scene.Start, scene.Length + 1),
            _ => false
        };
    }

    private bool IsSceneResizeValid(
        WorkspaceScene scene,
        Focus focus,
        int newStart,
        int newLength)
    {
        // Lengths outside 4..64 inclusive, and negative starts, are rejected before the validator
        // is called. For example, a 4-cell scene cannot shrink, but it can still grow to 5.
        if (newStart < 0 || newLength < 4 ||
            newLength > 64)
            return false;
        return SceneResizeValidator!.Invoke(scene, focus, newStart, newLength).IsValid;
    }

    private static void DrawSceneSideHandles(
        DrawingContext context,
        double edgeX,
        double top,
        double bottom,
        double midpointY,
        double half,
        IBrush fill,
        IPen pen)
    {
        // Square handles mark both corners; a rounded grip marks the midpoint.
        DrawSceneCornerHandle(context, edgeX, top, half, fill, pen);
        DrawSceneCornerHandle(context, edgeX, bottom, half, fill, pen);
        // The midpoint grip is a 7×20 rounded rectangle with corner radius 3, centred horizontally
        // on the edge.
        context.DrawRectangle(
            fill, pen,
            new Avalonia.Rect(edgeX - 3.5, midpointY - 10, 7, 20), 3, 3);
    }

    private static void DrawSceneCornerHandle(
        DrawingContext context,
        double centerX,
        double centerY,
        double half,
        IBrush fill,
        IPen pen) =>
        context.DrawRectangle(
            fill, pen,
            new Avalonia.Rect(
                centerX - half,
                centerY - half,
                half * 2,
                half * 2));

    private static SceneResizeHandle SceneResizeHandleFor(
        Rect body,
        int pixelX,
        int pixelY,
        int margin)
    {
        // The margin expands the body vertically as well as horizontally. A cursor just above or
        // below the body can still grab an edge.
        if (pixelY < body.Top - margin || pixelY > body.Bottom + margin)
            return SceneResizeHandle.None;

        // Left is tested first, so on a body narrower than twice the margin the left edge wins.
        if (Math.Abs(pixelX - body.Left) <= margin)
            return SceneResizeHandle.Left;
        if (Math.Abs(pixelX - body.Right) <= margin)
            return SceneResizeHandle.Right;
        return SceneResizeHandle.None;
    }

    /// <summary>
    /// For example, a 60-unit body at scale 0.8 is exactly 48 screen pixels high, so its handles
    /// are allowed.
    /// </summary>
    private static bool SceneResizeHandlesFitOnScreen(Rect rect, double scale) =>
        rect.Height * scale >= 48;

    /// <summary>
    /// Headers need only 15 screen pixels of height, a lower threshold than scene bodies.
    /// </summary>
    private static bool HeaderResizeHandlesFitOnScreen(Rect header, double scale) =>
        header.Height * scale >= 15;

    /// <summary>
    /// Raised on commit with the track area and the ids of the timestamps the contour overlapped.
    /// </summary>
    internal event Action<WorkspaceTimestampArea, IReadOnlyList<TimestampId>>? TimestampRangeSelected;

    internal void ArmTimestampSelection(
        double worldX,
        double worldY,
        WorkspaceTimestampArea area,
        Action onClick)
    {
        // The area is stored first because every later callback reads it to pick the timestamp
        // track.
        _timestampSelectionArea = area;
        // A press that never becomes a drag goes to onClick. A drag walks the begin, move and then
        // commit-or-cancel callbacks below.
        _drag.Arm(
            worldX,
            worldY,
            dragStarted: BeginTimestampSelectionContour,
            dragMoved: UpdateTimestampSelectionContour,
            committed: CommitTimestampSelectionContour,
            canceled: CancelTimestampSelectionContour,
            clicked: (_, _) => onClick());
    }

    private void BeginTimestampSelectionContour(double worldX, double worldY)
    {
        _isTimestampSelectionContour = true;
        // The contour starts at the original press point, not at the point where the drag
        // threshold was crossed.
        _timestampSelectionStartWorld = _drag.PressPoint;
        _timestampSelectionCurrentWorld = new Avalonia.Point(worldX, worldY);
        InvalidateVisual();
    }

    private void UpdateTimestampSelectionContour(double worldX, double worldY)
    {
        _timestampSelectionCurrentWorld = new Avalonia.Point(worldX, worldY);
        InvalidateVisual();
    }

    private void CommitTimestampSelectionContour(double worldX, double worldY)
    {
        _timestampSelectionCurrentWorld = new Avalonia.Point(worldX, worldY);
        // Ids are resolved before the contour flag is cleared. The event is raised only when at
        // least one timestamp matched.
        IReadOnlyList<TimestampId> ids = ResolveTimestampContourIds();

        _isTimestampSelectionContour = false;
        InvalidateVisual();

        if (ids.Count > 0)
            TimestampRangeSelected?.Invoke(_timestampSelectionArea, ids);
    }

    private void CancelTimestampSelectionContour()
    {
        _isTimestampSelectionContour = false;
        InvalidateVisual();
    }

    private IReadOnlyList<TimestampId> ResolveTimestampContourIds()
    {
        if (Workspace is null)
            return Array.Empty<TimestampId>();

        // Only the horizontal span matters. The press and current points may be in either order,
        // and a timestamp qualifies if its bounds touch or overlap [left, right], edges inclusive.
        double left = Math.Min(
            _timestampSelectionStartWorld.X,
            _timestampSelectionCurrentWorld.X);
        double right = Math.Max(
            _timestampSelectionStartWorld.X,
            _timestampSelectionCurrentWorld.X);

        return Workspace.TimestampTrack(_timestampSelectionArea).Items
            .Where(timestamp =>
            {
                Rect bounds = VisualBoundsOf(timestamp);
                return bounds.Right >= left && bounds.Left <= right;
            })
            .Select(timestamp => timestamp.Id)
            .ToList();
    }

    private void DrawTimestampSelectionContour(
        DrawingContext context,
        double offsetX,
        double offsetY,
        double scale)
    {
        if (!_isTimestampSelectionContour || Workspace is null)
            return;

        var candidates = Workspace.TimestampTrack(_timestampSelectionArea).Items;
        if (candidates.Count == 0)
            return;

        // Vertically the contour covers every timestamp in the track, whatever the pointer's Y.
        // Horizontally it runs from the press X to the current X, rounded.
        int top = candidates.Min(timestamp => VisualBoundsOf(timestamp).Top);
        int bottom = candidates.Max(timestamp => VisualBoundsOf(timestamp).Bottom);
        int left = (int)Math.Round(Math.Min(
            _timestampSelectionStartWorld.X,
            _timestampSelectionCurrentWorld.X));
        int right = (int)Math.Round(Math.Max(
            _timestampSelectionStartWorld.X,
            _timestampSelectionCurrentWorld.X));

        var worldRect = new Rect(left, top, right, bottom);
        // Fill uses the hover border colour at 0.32 opacity. The 2-pixel dashed outline uses 0.9
        // opacity. Both are created fresh on each draw.
        var fill = new SolidColorBrush(WithOpacity(HoverStyle.BorderColor, 0.32));
        var pen = new Pen(new SolidColorBrush(WithOpacity(HoverStyle.BorderColor, 0.9)), 2)
        {
            DashStyle = TimestampSelectionDash
        };

        context.DrawRectangle(fill, pen, ScreenDraw.ToScreen(worldRect, offsetX, offsetY, scale));
    }
}
